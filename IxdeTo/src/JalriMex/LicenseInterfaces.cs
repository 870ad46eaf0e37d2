/*
 * Declares logging at three severities and a translation call with extra arguments.
 */
namespace JalriMex
{
    public interface ILogger
    {
        void IError(string message);
        void IWarning(string message);
        void IInfo(string message);
    }

    public interface ITranslator
    {
        string ITr(string txt, params object[] args);
    }
}
