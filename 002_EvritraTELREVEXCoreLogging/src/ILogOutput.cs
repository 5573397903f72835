namespace Evritra.TELREVEX.Core.Logging
{
    /// <summary>
    /// Abstract interface class for that represent CLogOuput object types.
    /// </summary>
    public interface ILogOutput
    {
       /// <summary>
       /// Returns true when the target was cleared or was already absent.
       /// </summary>
       bool empty(string target);
       /// <summary>
       /// Returns true when the entry was written.
       /// </summary>
       bool write(CLogData data, string target);
    }
}
