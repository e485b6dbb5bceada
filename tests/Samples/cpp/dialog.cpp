#include "dialog.h"
// Messages of the dialog.
static const char* names[] = { "not a message", 'x' };

void Dialog::show(int count)
{
    report(MelvirenFormatMsg("Showing the "
                             "items"), count, 1.5e+3);
    report(MelvirenFormatMsg( /* the title */ "Dialog title" ));
}
