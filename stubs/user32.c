/* Stand-in for Windows' user32.dll (part of the Windows host, absent here): only the four calls
   RavenDesktop makes, each answering success. mouse_event prints what would have been injected. */
#include <stdio.h>
int SetProcessDpiAwarenessContext(void *context) { return 1; }
int SetProcessDPIAware(void) { return 1; }
int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 1; }
void mouse_event(unsigned flags, int dx, int dy, int data, void *extra) { fprintf(stderr, "mouse_event flags=0x%x dx=%d dy=%d data=%d\n", flags, dx, dy, data); }
