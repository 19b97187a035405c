using BaseLibrary;
using ProtoBuf;
using ProtoBuf.Data;

namespace MelteNix
{
}
