// Stand-in for Rithmic R|API+ (com.omnesys.omne.om): the exception the engine throws when a call
// cannot be accepted (not logged in, bad parameters, engine shut down). Written from the GalteVan
// Rithmic client's catch clauses.

namespace com.omnesys.omne.om
{
    public class OMException : Exception
    {
        public OMException(string message)
            : base(message)
        {
        }
    }
}
