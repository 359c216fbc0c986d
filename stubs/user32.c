/* Stand-in for user32.dll, part of the Windows host that this machine lacks: the two functions
   that MagDeckSetupForm calls to drag its borderless window. Mono loads this libuser32.so for
   "user32.dll" from LD_LIBRARY_PATH. Without a Windows window manager the drag does nothing. */
int ReleaseCapture(void) {
    return 1;
}

void *SendMessage(void *hWnd, int msg, void *wParam, void *lParam) {
    return 0;
}
