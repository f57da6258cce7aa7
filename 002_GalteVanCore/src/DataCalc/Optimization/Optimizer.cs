using System.Collections.ObjectModel;

namespace GalteVan.Core.DataCalc.Optimization
{
    /// <summary>
    /// A strategy's optimizer settings: the parameters it varies (shown by OptimizerParametersPanel).
    /// </summary>
    public class Optimizer
    {
        public ObservableCollection<OptimizerParameter> OptimizerParameters { get; } =
            new ObservableCollection<OptimizerParameter>();
    }
}
