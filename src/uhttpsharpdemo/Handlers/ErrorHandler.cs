/*
 * Fallback handler that answers every request with 404 and a fixed text. It never calls next, so
 * it ends the handler chain.
 */
using System;
using System.Threading.Tasks;

using JalraRix;
using uhttpsharp;

namespace uhttpsharpdemo.Handlers
{
    public class ErrorHandler : IHttpRequestHandler
    {
        public Task Handle(IHttpContext context, Func<Task> next)
        {
            context.Response = new HttpResponse(HttpResponseCode.NotFound, "RalnevanXmlSignature component error: page not found", true);
            return Task.Factory.GetCompleted();
        }
    }
}
