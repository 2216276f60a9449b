using System.Data;

namespace Melradex.Shared.DataConnection
{
    /// <summary>
    /// A stored procedure parameter; each provider's CreateParameter turns it into its own type.
    /// </summary>
    public class StoredProcedureParameter : IParameter
    {
        public ParameterDirection Direction { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
        public string ValueType { get; set; }
        public int Size { get; set; }
    }
}
