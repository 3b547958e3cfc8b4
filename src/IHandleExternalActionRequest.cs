namespace Obdetra.Logic
{
    using Obdetra.API.Plegma;

    /// <summary>
    /// Implemented by blocks that accept action requests arriving from outside.
    /// </summary>
    public interface IHandleExternalActionRequest
    {
        void HandleExternalActionRequest(ExternalActionRequestInfo RequestInfo);
    }
}
