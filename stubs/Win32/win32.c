/*
 * Stand-in for the Windows calls the add-ins make (kernel32, user32, olepro32 and hhctrl.ocx),
 * which this machine lacks. The Mono dllmap config beside each add-in sends those libraries'
 * names here. LoadLibrary and FreeLibrary succeed; LoadBitmap gives a blank placeholder bitmap
 * (a GDI+ bitmap of libgdiplus, which is what Mono takes for an HBITMAP);
 * OleCreatePictureIndirect makes no picture; GetKeyState reads the keyboard of the X display;
 * HtmlHelp prints what the help viewer would show.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>

#define HH_DISPLAY_TOPIC  0x0000

/* What the IDE's module handles stand for: nothing is loaded. */
intptr_t LoadLibrary(const char *sModule)
{
	return 0x10000;
}

int FreeLibrary(intptr_t hModule)
{
	return 1;
}

static void *gdiplus(const char *sName)
{
	static void *hLib;
	if (!hLib)
		hLib = dlopen("libgdiplus.so.0", RTLD_LAZY);
	return hLib ? dlsym(hLib, sName) : NULL;
}

/* A blank 16x16 bitmap, whatever the resource asked for. */
intptr_t LoadBitmap(intptr_t hInstance, intptr_t sName)
{
	int (*create)(int, int, int, int, void *, void **) = gdiplus("GdipCreateBitmapFromScan0");
	void *oBitmap = NULL;
	if (create)
		create(16, 16, 0, 0x26200A /* PixelFormat32bppARGB */, NULL, &oBitmap);
	return (intptr_t)oBitmap;
}

int OleCreatePictureIndirect(void *pPictDesc, void *pIid, int bOwn, void **ppPicture)
{
	return (int)0x80004001; /* E_NOTIMPL: no picture */
}

/* The high bit is set while the key is down on the X display. */
short GetKeyState(int iVirtKey)
{
	static void *hX11, *oDisplay;
	void *(*open)(const char *);
	int (*keymap)(void *, char *);
	unsigned char (*keycode)(void *, unsigned long);
	unsigned long iKeysym;
	char keys[32];
	unsigned char iCode;

	switch (iVirtKey)
	{
	case 0x10: case 0xA0: iKeysym = 0xFFE1; break; /* VK_SHIFT, VK_LSHIFT: Shift_L */
	case 0xA1: iKeysym = 0xFFE2; break;            /* VK_RSHIFT: Shift_R */
	case 0x11: case 0xA2: iKeysym = 0xFFE3; break; /* VK_CONTROL, VK_LCONTROL: Control_L */
	case 0xA3: iKeysym = 0xFFE4; break;            /* VK_RCONTROL: Control_R */
	case 0x12: case 0xA4: iKeysym = 0xFFE9; break; /* VK_MENU, VK_LMENU: Alt_L */
	case 0xA5: iKeysym = 0xFFEA; break;            /* VK_RMENU: Alt_R */
	default: return 0;
	}
	if (!hX11)
		hX11 = dlopen("libX11.so.6", RTLD_LAZY);
	if (!hX11)
		return 0;
	open = dlsym(hX11, "XOpenDisplay");
	keymap = dlsym(hX11, "XQueryKeymap");
	keycode = dlsym(hX11, "XKeysymToKeycode");
	if (!oDisplay && open)
		oDisplay = open(NULL);
	if (!oDisplay || !keymap || !keycode)
		return 0;
	keymap(oDisplay, keys);
	iCode = keycode(oDisplay, iKeysym);
	return (keys[iCode / 8] & (1 << (iCode % 8))) ? (short)0x8000 : 0;
}

/* Prints the topic, or the index keyword (HH_DISPLAY_INDEX), the viewer would show. */
int HtmlHelp(intptr_t hwndCaller, const char *sFile, int iCommand, intptr_t iData)
{
	if (iCommand == HH_DISPLAY_TOPIC)
		printf("HtmlHelp: display topic %s\n", sFile ? sFile : "(none)");
	else
		printf("HtmlHelp: %s, index keyword '%s'\n", sFile ? sFile : "(none)", iData ? (const char *)iData : "");
	fflush(stdout);
	return 1;
}
