namespace GalteVan.Core.DataCalc.Optimization
{
    /// <summary>
    /// One strategy setting the optimizer can vary; the parameters panel groups them by GroupName.
    /// </summary>
    public class OptimizerParameter
    {
        public string Name { get; set; }

        public string GroupName { get; set; }

        public override string ToString() => Name;
    }
}
