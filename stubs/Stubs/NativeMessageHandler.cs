// Stand-in for the ModernHttpClient package, which no package registry serves. Only the member
// that APIClient uses is here: NativeMessageHandler, which hands every request on to the
// platform's own HttpClientHandler.
using System.Net.Http;

namespace ModernHttpClient
{
    public class NativeMessageHandler : HttpClientHandler
    {
    }
}
