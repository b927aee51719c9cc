/* Stand-in for nvc.dll, the server's client library that Galdadex's nvcdn calls.
   It runs no services: a command starting with NV_CMD= is answered with its own text, which
   stays as the request's last output; NV_CMD=|LOCAL:GET_LAST_OUTPUT_BUFFER| answers that last
   output; any other command is refused with 0 and no output. Strings are UTF-16, as the
   wide-character entry points take them. Built by Galdadex.csproj into libnvc.so. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
  uint16_t *LastOutput;
} NvRequest;

static size_t WideLength(const uint16_t *Text)
{
  size_t n = 0;

  while (Text[n])
    n++;
  return n;
}

static int StartsWith(const uint16_t *Text, const char *Prefix)
{
  while (*Prefix && *Text == (uint16_t)*Prefix)
  {
    Text++;
    Prefix++;
  }
  return *Prefix == 0;
}

uint64_t NvOpenRequestW(const uint16_t *ConnectString)
{
  return (uint64_t)(uintptr_t)calloc(1, sizeof(NvRequest));
}

void NvCloseRequestW(uint64_t Request)
{
  NvRequest *MyRequest = (NvRequest *)(uintptr_t)Request;

  free(MyRequest->LastOutput);
  free(MyRequest);
}

uint32_t NvCommandW(uint64_t Request, const uint16_t *Command, uint16_t *Buffer, int BufferSize, int *DataSize)
{
  NvRequest *MyRequest = (NvRequest *)(uintptr_t)Request;
  const uint16_t *Output;
  size_t Length, Copied;

  *DataSize = 0;
  if (BufferSize > 0)
    Buffer[0] = 0;
  if (!StartsWith(Command, "NV_CMD="))
    return 0;
  if (!StartsWith(Command, "NV_CMD=|LOCAL:GET_LAST_OUTPUT_BUFFER|"))
  {
    Length = WideLength(Command) + 1;
    free(MyRequest->LastOutput);
    MyRequest->LastOutput = malloc(Length * sizeof(uint16_t));
    memcpy(MyRequest->LastOutput, Command, Length * sizeof(uint16_t));
  }
  Output = MyRequest->LastOutput;
  Length = Output ? WideLength(Output) : 0;
  Copied = BufferSize > 0 && Length > (size_t)BufferSize - 1 ? (size_t)BufferSize - 1 : Length;
  if (BufferSize > 0 && Output)
  {
    memcpy(Buffer, Output, Copied * sizeof(uint16_t));
    Buffer[Copied] = 0;
  }
  *DataSize = (int)Length;
  return 1;
}
