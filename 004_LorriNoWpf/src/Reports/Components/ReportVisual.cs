/*
 * Abstract base for report visuals. It holds layout settings, text styling that can be inherited,
 * and a data context, and it defines the measure, render and binding passes that subclasses
 * complete. Measure and Render wrap MeasureCore and RenderCore, applying visibility, margins and
 * any fixed Width or Height around them. DataBind expands each stored binding expression against
 * the data context through the binding parser, writes the result to its property, and then lets
 * the subclass bind its children. Text size, font name, text brush, data context and binding
 * parser fall back up the parent chain when they are not set locally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.DataAccess;
using LorriNo.Wpf.Reports.Markup;
using System.ComponentModel;
using System.Collections;

namespace LorriNo.Wpf.Reports.Components
{
	public abstract class ReportVisual : ICloneable
	{
		#region Layout Parameters

		private double? _top = null;
		private double? _left = null;
		private double? _right = null;
		private double? _bottom = null;
		private double? _width = null;
		private double? _height = null;
		private double? _textSize = null;
		private string _fontName;
		private FontWeight _fontWeight;
		private Thickness _margin;
		/// <summary>
		/// Maps each property to its binding expression; like Dictionary.Add, AddBinding throws if
		/// the same property is bound twice.
		/// </summary>
		private Dictionary<PropertyInfo, string> _bindings = new Dictionary<PropertyInfo, string>();
		#endregion
		#region Parents, Context and Bindings
		private Report _report;
		private ReportVisual _parent;
		private object _dataContext;
		#endregion

		public abstract bool HasMoreData
		{
			get;
		}

		public double? Top
		{
			get { return _top; }
			set
			{
				_top = value;
			}
		}

		public double? Left
		{
			get { return _left; }
			set
			{
				_left = value;
			}
		}

		public double? Right
		{
			get { return _right; }
			set
			{
				_right = value;
			}
		}

		public double? Bottom
		{
			get { return _bottom; }
			set
			{
				_bottom = value;
			}
		}

		public double? Width
		{
			get { return _width; }
			set
			{
				_width = value;
			}
		}

		public double? Height
		{
			get { return _height; }
			set
			{
				_height = value;
			}
		}
		public Thickness Margin
		{
			get { return _margin; }
			set
			{
				_margin = value;
			}
		}
		private Brush _background = null;

		public Brush Background
		{
			get { return _background; }
			set
			{
				_background = value;
			}
		}
		private bool _visible = true;

		public bool Visible
		{
			get { return _visible; }
			set { _visible = value; }
		}

        private ExpandBindingData _bindingParser;

        /// <summary>
        /// Resolves up the parent chain to the nearest visual with its own parser; if none is found
        /// before the root, this throws.
        /// </summary>
        protected internal ExpandBindingData BindingParser
        {
            get 
            {
                if (_bindingParser != null)
                    return _bindingParser;
                if (_parent == null)
                    throw new InvalidOperationException("Visual not attached to a parent with a binding parser, make sure this visual is in the report tree");
                return _parent.BindingParser;
            }
            set
            {
                _bindingParser = value;
            }
        }
		public double TextSize
		{
			get
			{
				if (_textSize != null)
					return _textSize.Value;
				if (Parent != null)
					return Parent.TextSize;
				// When neither this visual nor any ancestor sets a text size, it defaults to 16.
				return 16;
			}
			set
			{
				_textSize = value;
			}
		}

		public string FontName
		{
			get
			{
				if (_fontName != null)
					return _fontName;
				if (Parent != null)
					return Parent.FontName;
				return "Tahoma";
			}
			set
			{
				_fontName = value;
			}
		}

		public FontWeight FontWeight
		{
			get { return _fontWeight; }
			set { _fontWeight = value; }
		}

		private Brush _textBrush;

		public Brush TextBrush
		{
			get
			{
				if (_textBrush != null)
					return _textBrush;
				if (Parent != null)
					return Parent.TextBrush;
				return Brushes.Black;
			}
			set
			{
				_textBrush = value;
			}
		}

		internal void AddBinding(PropertyInfo propertyInfo, string expression)
		{
			_bindings.Add(propertyInfo, expression);
		}
		/// <summary>
		/// Converts a markup string to the target type: enums by name, then a TypeConverter named
		/// on the type, then Convert.ChangeType with the invariant culture. A nullable type is
		/// built by parsing its underlying type and wrapping the result.
		/// </summary>
		private object ParseAnything(Type type, string value)
		{
			if (type.IsEnum)
			{
				return Enum.Parse(type, value);
			}
			TypeConverterAttribute[] converters = (TypeConverterAttribute[])type.GetCustomAttributes(typeof(TypeConverterAttribute), true);
			if (converters.Length > 0)
			{
				TypeConverter converter = (TypeConverter)Activator.CreateInstance(Type.GetType(converters[0].ConverterTypeName));
				return converter.ConvertFromInvariantString(value);
			}

			// Non-nullable types go straight to ChangeType; e.g. "12.5" for double? is parsed as
			// the double 12.5 and then wrapped.
			Type underlintType = Nullable.GetUnderlyingType(type);
			if (underlintType == type || underlintType == null)
				return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

			return Activator.CreateInstance(type, ParseAnything(underlintType, value));
		}

		internal void LoadFromString(PropertyInfo property, string valueString)
		{
			property.SetValue(this, ParseAnything(property.PropertyType, valueString), null);
		}

		private void LoadProperty(PropertyInfo property, object value)
		{
			property.SetValue(this, value, null);
		}


		/// <summary>
		/// Margins are taken off the width given to MeasureCore and added back to the result, and a
		/// fixed Width or Height replaces the measured value first; e.g. a margin of 5 all round
		/// with Width 100 gives width 110.
		/// </summary>
		public Size Measure(Double maxWidth)
		{
			if (!Visible)
				return new Size(0, 0);
			var measureSize = MeasureCore(maxWidth - Margin.Left - Margin.Right);

			if (_height != null)
				measureSize.Height = _height.Value;
			if (_width != null)
				measureSize.Width = _width.Value;

			return new Size(measureSize.Width + Margin.Left + Margin.Right, measureSize.Height + Margin.Top + Margin.Bottom);
		}

		public Size Render(IDrawingContext dc, Rect drawingArea)
		{
			if (!Visible)
				return new Size(0, 0);
			// An area no bigger than the margins draws nothing and reports a zero size.
			if (Margin.Left + Margin.Right >= drawingArea.Width || Margin.Top + Margin.Bottom >= drawingArea.Height)
				return new Size(0, 0);

			drawingArea = new Rect(drawingArea.Left + Margin.Left, drawingArea.Top + Margin.Top,
				drawingArea.Width - (Margin.Left + Margin.Right), drawingArea.Height - (Margin.Top + Margin.Bottom));

			// A fixed Height or Width that differs from the area's is centred in it, e.g. Height
			// 20 in a 100-high area starts 40 down; a larger fixed value reaches past the area's
			// edges.
			if (Height != null && drawingArea.Height != Height.Value)
			{
				drawingArea.Location = new Point(drawingArea.Left, drawingArea.Top +
					(drawingArea.Height - Height.Value) / 2);
				drawingArea.Height = Height.Value;
			}
			if (Width != null && drawingArea.Width != Width.Value)
			{
				drawingArea.Location = new Point(drawingArea.Left + (drawingArea.Width - Width.Value) / 2, drawingArea.Top);
				drawingArea.Width = Width.Value;
			}

			// Subclasses that paint Background themselves clear _autoBackground to skip this plain
			// fill.
			if (_autoBackground && _background != null)
			{
				dc.DrawRectangle(_background, null, drawingArea);

			}

			var renderSize = RenderCore(dc, drawingArea);
			// The result is the size RenderCore reports plus margins, which may differ from the
			// area given.
			return new Size(renderSize.Width + Margin.Left + Margin.Right, renderSize.Height + Margin.Top + Margin.Bottom);
		}

		public abstract Size MeasureCore(double maxWidth);
		public abstract Size RenderCore(IDrawingContext dc, Rect drawingArea);
		#region Context/Binding

		public ReportVisual Parent
		{
			get { return _parent; }
		}

		public Report Report
		{
			get { return _report; }
		}

		/// <summary>
		/// Parent and report are set together before OnSetParent runs, so overrides can use both.
		/// </summary>
		public void SetParent(ReportVisual parent, Report report)
		{
			_parent = parent;
			_report = report;
			OnSetParent();
		}

		protected virtual void OnSetParent()
		{
		}

		/// <summary>
		/// A context set on this visual wins; otherwise the nearest ancestor's context is used, or
		/// null at the root.
		/// </summary>
		public object DataContext
		{
			get
			{
				if (_dataContext != null)
					return _dataContext;
				if (_parent == null)
					return null;
				return _parent.DataContext;
			}
			set
			{
				_dataContext = value;
			}
		}

		public void DataBind()
		{
			foreach (var kvp in _bindings)
			{
				// A property typed IEnumerable, or implementing it, receives the expanded list
				// object directly, except string. All other properties get an expanded string
				// parsed to their type, with forParsing true for any property that is not a
				// string.
				if (kvp.Key.PropertyType != typeof(string) &&
					(kvp.Key.PropertyType == typeof(IEnumerable) ||
					kvp.Key.PropertyType.FindInterfaces(delegate(Type iface, object dontCare)
					{
						return iface == typeof(IEnumerable);
					}, null).Length > 0))
				{
					LoadProperty(kvp.Key, ExpandBindingList(kvp.Value));
				}
				else
					LoadFromString(kvp.Key, ExpandBindingString(kvp.Value, kvp.Key.PropertyType != typeof(string)));
			}
			DataBindChildren();
		}

		public object ExpandBindingList(string value)
		{
			return BindingParser.ExpandBindingList(DataContext, value);
		}

		public string ExpandBindingString(string value, bool forParsing)
		{
            return BindingParser.ExpandBindingString(DataContext, value, forParsing);
		}
		protected abstract void DataBindChildren();
		#endregion

		public virtual bool ShouldSkipRender(Size availableSize)
		{
			return false;
		}

		public abstract bool RenderAnyway { get; }

		protected bool ReportProgress(double percent)
		{
			return ReportProgress(percent, true);
		}

		protected virtual bool ReportProgress(double percent, bool me)
		{
			// Progress is passed up to the root; the result is true with no parent, otherwise
			// whatever the ancestors return, which overrides can change.
			return _parent == null || _parent.ReportProgress(percent, false);
		}

		#region ICloneable Members

		/// <summary>
		/// Starts from a shallow copy, so the base class's fields come along, then copies every
		/// field declared on the runtime type again, cloning ICloneable values and sharing all
		/// others.
		/// </summary>
		public ReportVisual Clone()
		{
			ReportVisual newInstance = (ReportVisual)MemberwiseClone();

			// Private fields declared on ReportVisual are not listed for a subclass, so the clone
			// shares the original's binding dictionary, parent and report.
			foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic |
				BindingFlags.Public))
			{
				object value = f.GetValue(this);
				if (value is ICloneable)
					f.SetValue(newInstance, ((ICloneable)value).Clone());
				else
					f.SetValue(newInstance, value);
			}

			return newInstance;
		}

		/// <summary>
		/// Write-only: a name registers this visual with its Report, so SetParent must have
		/// supplied the report first.
		/// </summary>
		public string Name
		{
			set
			{
				Report.AddNamedObject(value, this);
			}
		}

		object ICloneable.Clone()
		{
			return Clone();
		}

		#endregion

		protected bool _autoBackground = true;

		/// <summary>
		/// Both position hooks walk up to the first ancestor that overrides them; with none, the
		/// getter returns 0 and the setter does nothing.
		/// </summary>
		protected virtual int GetDataContextPosition(ReportVisual visual, object data)
		{
			if (Parent != null)
				return Parent.GetDataContextPosition(visual, data);
			return 0;
		}
		protected virtual void SetDataContextPosition(ReportVisual visual, object data, int position)
		{
			if (Parent != null)
				Parent.SetDataContextPosition(visual, data, position);
		}
	}
}
