using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorriNo.Wpf.Controls
{
	/// <summary>
	/// Interaction logic for TaskDialog.xaml
	/// </summary>
	public partial class TaskDialog : Window
	{
		private ImageSource _mainImage;
		private string _text;
		private IList<TaskDialogItem> _items;
		private static ImageSource _defaultItemIcon;
		private static bool _dontAutoLoadDefaultIcon;
		private TaskDialogItem _result;
		private object _extraContent;
		private object _bottomContent;

		public TaskDialog()
		{
			this.InitializeComponent();
			// The XAML binds by element name, and item templates bind to each TaskDialogItem.
			this.DataContext = this;
		}

		public ImageSource MainImage
		{
			get { return _mainImage; }
			set { _mainImage = value; }
		}

		public string Text
		{
			get { return _text; }
			set { _text = value; }
		}

		public IList<TaskDialogItem> Items
		{
			get { return _items; }
			set { _items = value; }
		}

		public static ImageSource DefaultItemIcon
		{
			get
			{
				// Loads from the application's own pack resources once, on first read; when
				// DontAutoLoadDefaultIcon is true the getter returns whatever was set, possibly
				// null.
				if (_defaultItemIcon == null && _dontAutoLoadDefaultIcon == false)
					_defaultItemIcon = new BitmapImage(new Uri("pack://application:,,,/Images/DefaultItemIcon.png"));
				return _defaultItemIcon;
			}
			set { _defaultItemIcon = value; }
		}

		public static bool DontAutoLoadDefaultIcon
		{
			get { return _dontAutoLoadDefaultIcon; }
			set { _dontAutoLoadDefaultIcon = value; }
		}

		public object ExtraContent
		{
			get { return _extraContent; }
			set { _extraContent = value; }
		}

		public object BottomContent
		{
			get { return _bottomContent; }
			set { _bottomContent = value; }
		}

		/// <summary>
		/// Зобразить диалоговое окно задачи
		/// </summary>
		/// <returns>Выбранный элемент или null, если диалог был отменен</returns>
		public TaskDialogItem ShowDialog()
		{
			// The image control is collapsed so no empty 32x32 slot is left beside the text.
			if (this.MainImage == null)
			{
				this.MainImageCtrl.Visibility = System.Windows.Visibility.Collapsed;
			}

			base.ShowDialog();

			// Stays null when the window closes without a click, and also when every clicked
			// item's Click handler returned false, so callers get null for cancel.
			return _result;
		}

		/// <summary>
		/// Зобразить диалоговое окно задачи
		/// </summary>
		/// <returns>Выбранный элемент или null, если диалог был отменен</returns>
		public static TaskDialogItem ShowDialog(Window owner, string caption, ImageSource mainImage, string text, object extraContent, params TaskDialogItem[] items)
		{
			return TaskDialog.ShowDialog(owner, caption, mainImage, text, extraContent, null, items);
		}

		/// <summary>
		/// Зобразить диалоговое окно задачи
		/// </summary>
		/// <returns>Выбранный элемент или null, если диалог был отменен</returns>
		public static TaskDialogItem ShowDialog(Window owner, string caption, ImageSource mainImage, string text, object extraContent, object bottomContent, params TaskDialogItem[] items)
		{
			// With no owner given, the application's main window is used so the dialog centres
			// over it.
			if (owner == null)
				owner = Application.Current.MainWindow;

			TaskDialog dialog = new TaskDialog
				{
					Owner = owner,
					Title = caption,
					MainImage = mainImage,
					Text = text,
					ExtraContent = extraContent,
					BottomContent = bottomContent,
					Items = items
				};
			return dialog.ShowDialog();
		}

		private void ItemClick(object sender, RoutedEventArgs e)
		{
			// The button's Tag is bound to its TaskDialogItem by the item template, so the cast
			// holds only for buttons made from that template.
			_result = (TaskDialogItem)((System.Windows.Controls.Button)sender).Tag;
			if (_result.Click != null)
			{
				// The dialog closes only when the item's check returns true; on false it stays
				// open and the choice is cleared.
				if (_result.Click(this, _result))
				{
					this.DialogResult = true;
				}
				else
				{
					_result = null;
				}
			}
			else
			{
				this.DialogResult = true;
			}
		}
	}

	/// <summary>
	/// Runs when an item is clicked; returning true closes the dialog.
	/// </summary>
	public delegate bool TaskDialogAction(TaskDialog dialog, TaskDialogItem item);

	/// <summary>
	/// Элемент диалогового окна задачи
	/// </summary>
	public class TaskDialogItem
	{
		public string Title { get; set; }
		public string Description { get; set; }
		public ImageSource Icon { get; set; }
		public object Tag { get; set; }
		public TaskDialogAction Click { get; set; }
	}
}
