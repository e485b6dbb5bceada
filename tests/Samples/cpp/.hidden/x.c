const char* hidden = MelvirenFormatMsg("hidden");
