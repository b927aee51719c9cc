/* Stand-in for kernel32.dll's MultiByteToWideChar, which Linux lacks: UTF-8 to UTF-16 for the
   CP_UTF8 call of nvdotnet's StringConvert.NewStringUTF. With no output buffer it only counts;
   an input length of -1 reads up to and counts the terminator. Built by nvdotnet.csproj into
   libkernel32.so, which nvdotnet.dll.config maps kernel32.dll to. */
#include <stdint.h>

int MultiByteToWideChar(uint32_t CodePage, uint32_t Flags, const unsigned char *Source, int SourceLength,
                        uint16_t *Wide, int WideLength)
{
  int i, k, More, Count = 0;
  uint32_t c;

  if (SourceLength < 0)
    for (SourceLength = 1; Source[SourceLength - 1]; SourceLength++)
      ;
  for (i = 0; i < SourceLength; i += 1 + More)
  {
    c = Source[i];
    More = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (More)
      c &= 0x7F >> (More + 1);
    if ((c >= 0x80 && !More) || i + More >= SourceLength)
    {
      c = 0xFFFD;
      More = 0;
    }
    for (k = 1; k <= More; k++)
    {
      if ((Source[i + k] & 0xC0) != 0x80)
      {
        c = 0xFFFD;
        More = k - 1;
        break;
      }
      c = (c << 6) | (Source[i + k] & 0x3F);
    }
    if (Wide && WideLength)
    {
      if (Count + (c > 0xFFFF) >= WideLength)
        return 0;
      if (c > 0xFFFF)
      {
        Wide[Count++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
        c = 0xDC00 + (c & 0x3FF);
      }
      Wide[Count] = (uint16_t)c;
    }
    else if (c > 0xFFFF)
      Count++;
    Count++;
  }
  return Count;
}
