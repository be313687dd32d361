using SellaNor.Models;

namespace SellaNor.Views
{
    /// <summary>
    /// Yerleşim planındaki bir sandalyenin konumu.
    /// </summary>
    public class ChairVM
    {
        /// <summary>
        /// Canvas coordinates of a single chair.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
    }
}
