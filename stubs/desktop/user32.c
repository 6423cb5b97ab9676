/* Stand-in for the Windows desktop's user32.dll. Mono loads it for SyncRunner's [DllImport("user32.dll")]
   as libuser32.so (built by stubs/start.sh) from LD_LIBRARY_PATH. SystemParametersInfo(SPI_SETDESKWALLPAPER)
   records the UTF-16 wallpaper path it is given, as UTF-8, in $HOME/desktop-wallpaper.txt. */
#include <stdio.h>
#include <stdlib.h>

int SystemParametersInfoW(int action, int param, const unsigned short *value, int flags)
{
  char path[4096];
  const char *home = getenv("HOME");
  FILE *f;
  if (action != 20 || value == NULL || home == NULL) return 0;
  snprintf(path, sizeof path, "%s/desktop-wallpaper.txt", home);
  if ((f = fopen(path, "w")) == NULL) return 0;
  for (; *value; value++) {
    unsigned c = *value;
    if (c >= 0xD800 && c < 0xDC00 && value[1] >= 0xDC00 && value[1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (*++value - 0xDC00);
    if (c < 0x80) fputc(c, f);
    else if (c < 0x800) fprintf(f, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 63));
    else if (c < 0x10000) fprintf(f, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 63), 0x80 | (c & 63));
    else fprintf(f, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 63), 0x80 | (c >> 6 & 63), 0x80 | (c & 63));
  }
  fputc('\n', f);
  return fclose(f) == 0;
}
