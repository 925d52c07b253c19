/*
 * Implemented by FileErrorHandler, which appends each error to a log file.
 */
namespace Errors
{
    public interface IErrorHandler
    {
        void HandleError(string error);
    }
}
