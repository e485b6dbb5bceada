#define TITLE MelvirenFormatMsg("Header title")
/* DO-NOT-SCAN-FOR-MESSAGES */
#define OTHER MelvirenFormatMsg("never read")
