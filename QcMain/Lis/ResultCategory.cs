namespace QcMain.Lis
{
    /// <summary>What kind of row an LIS result is — drives filtering and display label.</summary>
    public enum ResultCategory
    {
        /// <summary>Actual analyte concentration/value — the QC-relevant case.</summary>
        Clinical,
        /// <summary>Analyzer mode / wavelength / operational flag, e.g. "نمونه سرم".</summary>
        ModeMeta,
        /// <summary>Device research channel, e.g. "TBIL Rec", "2D Saline".</summary>
        Research,
        /// <summary>Flow-cytometer histogram data generated per specimen.</summary>
        Histogram,
        /// <summary>
        /// Covers any row that fits none of the categories above.
        /// </summary>
        Other
    }
}
