namespace QcMain.Models
{
    /// <summary>
    /// Where a QC run's target/SD came from:
    /// - <see cref="LabData"/>: computed from the lab's own accepted values (most reliable).
    /// - <see cref="FixedData"/>: manual target/SD as given (credible but does not adapt on its own).
    /// - <see cref="Kit"/>: kit/manufacturer values (least reliable when kit and lot differ).
    /// </summary>
    public enum QcReviewBasis
    {
        /// <summary>
        /// LabData is 0, so an unset value defaults to lab-derived targets.
        /// </summary>
        LabData = 0,
        FixedData = 1,
        Kit = 2
    }
}
