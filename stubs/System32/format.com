Stand-in marker for Windows' format.com, found by the program's Test-Path through SystemRoot (stubs/). Starting it is
carried out by Start-Process in stubs/Windows.psm1, which writes a real FAT32 file system into the simulated iPod.
