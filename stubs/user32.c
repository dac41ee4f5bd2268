/* Stand-in for user32.dll's FindWindow, which Mono does not have: built into libuser32.dll.so beside
   WMIAlririoCheck.exe, which Mono loads for "user32.dll". It looks for a top-level X11 window whose title
   is the given name; the class name is not checked (the program passes none, which matches any window).
   It returns 0 when there is none or no display. */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>

intptr_t FindWindow(const char *className, const char *windowName)
{
	Display *display = XOpenDisplay(NULL);
	Window root, parent, *children = NULL, found = 0;
	unsigned int count, i;

	if (display == NULL)
		return 0;
	if (XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count))
	{
		for (i = 0; i < count && found == 0; i++)
		{
			char *name = NULL;

			if (XFetchName(display, children[i], &name) && strcmp(name, windowName) == 0)
				found = children[i];
			if (name != NULL)
				XFree(name);
		}
		if (children != NULL)
			XFree(children);
	}
	XCloseDisplay(display);
	return (intptr_t)found;
}
