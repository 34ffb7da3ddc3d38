/*
 * Holds the data for one pie wedge: a numeric value, label text, a label format and a colour. It
 * is not a drawable element, so measuring or rendering it throws. PieChart reads its bound values
 * from clones of it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.DataAccess;

namespace LorriNo.Wpf.Reports.Components
{
	public class PieSlice : ReportVisual
	{
		private double _value;
		private double _percent;
		private string _displayText;
		/// <summary>
		/// As PieChart formats it, {0} is the wedge's percent of the total and {1} is DisplayText.
		/// </summary>
		private string _displayFormat = "{0:0.##'%'} {1}";

		public override bool HasMoreData
		{
			get { return false; }
		}

		public override Size MeasureCore(double maxWidth)
		{
			throw new InvalidOperationException();
		}

		public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
		{
			throw new InvalidOperationException();
		}

		protected override void DataBindChildren()
		{
		}

		public override bool RenderAnyway
		{
			get { return false; }
		}

		public double Value
		{
			get { return _value; }
			set { _value = value; }
		}

		public double Percent
		{
			get { return _percent; }
			set { _percent = value; }
		}

		public string DisplayText
		{
			get { return _displayText; }
			set { _displayText = value; }
		}

		public string DisplayFormat
		{
			set { _displayFormat = value; }
			get { return _displayFormat; }
		}

		public Color Color { set; get; }
	}
}
