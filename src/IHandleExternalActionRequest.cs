/*
 * Contract for types that handle an ExternalActionRequestInfo through one method.
 */
namespace Obdetra.Logic
{
    public interface IHandleExternalActionRequest
    {
        void HandleExternalActionRequest(ExternalActionRequestInfo RequestInfo);
    }
}
