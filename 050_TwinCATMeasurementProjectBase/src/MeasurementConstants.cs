using System.Drawing;

namespace TwinCAT.Measurement.ProjectBase
{
    /// <summary>Klasse mit konstanten </summary>
    public static class MeasurementConstants
    {
        #region Member
        /// <summary>Farben Tabelle</summary>
        public static Color[] ColorTable = new Color[]
        {Color.Green, 
        Color.Blue, 
        Color.Orange, 
        Color.Lime, 
        Color.DodgerBlue, 
        Color.Magenta, 
        Color.Olive, 
        Color.Cyan, 
        Color.Brown, 
        Color.OliveDrab, 
        Color.Navy, 
        Color.Pink, 
        Color.RosyBrown, 
        Color.DeepSkyBlue};

        #endregion
    }
}
