
/*
 * Declares a sink that receives trace messages tagged with a source file and line number.
 */
namespace VMHelper.Restore
{
    public interface IRestoreTraceSink
    {
        void Write(string message, string sourceFile, int sourceLine);
    }
}
