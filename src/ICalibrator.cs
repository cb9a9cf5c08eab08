namespace Calibrator
{
    /// <summary>
    /// A calibration tab: the toolbar's Download, Upload and Save go to the active one.
    /// </summary>
    public interface ICalibrator
    {
        void Download();
        void Upload();
        void Save();
    }
}
