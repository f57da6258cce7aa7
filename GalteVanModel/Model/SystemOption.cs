namespace GalteVan.Model.Model
{
    /// <summary>
    /// One option row: the string Value sits beside typed ValueBool, ValueDate, ValueDouble and
    /// ValueInt columns; ValueType, where set, names the kind of value the option uses.
    /// </summary>
    public class SystemOption
    {
        public int Id { get; set; }

        public string? Name { get; set; }

        public string? Code { get; set; }

        public string? Category { get; set; }

        public string? Group { get; set; }

        public string? Value { get; set; }

        public string? ValueType { get; set; }

        public bool ValueBool { get; set; }

        public DateTime ValueDate { get; set; }

        public double ValueDouble { get; set; }

        public int ValueInt { get; set; }
    }
}
