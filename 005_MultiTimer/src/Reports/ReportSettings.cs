/*
 * Declares the read-only settings a report layout reads, as abstract members that a
 * SavedConfiguration subclass must supply. They cover header and footer text, title and logo, time
 * display, colors and rounding.
 */
using LorriNo.Core.DataAccess;
namespace MultiTimer.Reports
{
	public abstract class ReportSettings : SavedConfiguration
	{

        /// <summary>
        /// Six text slots give a left, center and right position along both the top and the bottom
        /// edge.
        /// </summary>
        public abstract string TopLeftText { get; }
        public abstract string TopCenterText { get; }
        public abstract string TopRightText { get; }
        public abstract string BottomLeftText { get; }
        public abstract string BottomCenterText { get; }
        public abstract string BottomRightText { get; }
        public abstract string TitleImage { get; }
        /// <summary>
        /// Width and height apply to TitleImage, and LogoLocation below is an integer code.
        /// </summary>
        public abstract double TitleImageWidth { get; }
        public abstract double TitleImageHeight { get; }
        public abstract string Title { get; }
        public abstract string SubTitle { get; }
        public abstract string BelowTitleText { get; }
        public abstract bool TotalTimeOnly { get; }
        public abstract bool DecimalHours { get; }
        public abstract bool HideColors { get; }
        public abstract bool ShowReportDetails { get; }
        public abstract int LogoLocation { get; }
        public abstract int FirstDayOfWeek { get; }
        public abstract bool DisplayChartsInBW { get; }
        /// <summary>
        /// EnableRounding groups with RoundingDirection, RoundToMinutes and IgnoreUnderMinutes; the
        /// minute values are doubles, so fractional minutes are allowed.
        /// </summary>
        public abstract bool EnableRounding { get; }
        public abstract int RoundingDirection { get; }
        public abstract double RoundToMinutes { get; }
        public abstract double IgnoreUnderMinutes { get; }
    }
}
