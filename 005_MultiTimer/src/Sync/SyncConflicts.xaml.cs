/*
 * Dialog that walks the user through the sync conflicts listed by the UIConflictResolver set as
 * its DataContext. Choosing local or remote stores that resolution on the conflict that is current
 * in the list's default collection view. It then moves on to the next unresolved conflict,
 * wrapping around to the start. When none remain, it closes with DialogResult true. A toggle
 * button expands or collapses the conflict list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using MultiTimer.Sync;

namespace MultiTimer.Sync
{
	/// <summary>
	/// Interaction logic for SyncConflicts.xaml
	/// </summary>
	public partial class SyncConflicts : Window
	{
		#region Constructors

		public SyncConflicts()
		{
			InitializeComponent();
		}

		#endregion

		#region Event Handlers

		private void ShowConflictListBtnClick(object sender, RoutedEventArgs e)
		{
			// IsChecked is nullable, so an indeterminate (null) state collapses the list just like
			// unchecked.
			ConflictListReveal.IsExpanded = ShowConflictListBtn.IsChecked == true;
		}

		#region Resolution Buttons

		private bool GoNext()
		{
			List<UIConflictResolver.ConflictDescription> conflicts = ((UIConflictResolver)DataContext).Conflicts;
			ICollectionView dataView = CollectionViewSource.GetDefaultView(conflicts);

			// Searches forward from just after the current item, then wraps from the start up to
			// the current one. Example: with four conflicts, current at 2 and only 0 and 3
			// unresolved, it moves to 3.
			int curPosition = dataView.CurrentPosition;
			for (int i = curPosition + 1; i < conflicts.Count; i++)
			{
				if (!conflicts[i].Resolution.HasValue)
				{
					dataView.MoveCurrentToPosition(i);
					return true;
				}
			}

			for (int i = 0; i < curPosition; i++)
			{
				if (!conflicts[i].Resolution.HasValue)
				{
					dataView.MoveCurrentToPosition(i);
					return true;
				}
			}

			// Reached only when every conflict other than the current one already has a
			// resolution.
			return false;
		}

		private void GoNextOrClose()
		{
			if (!GoNext())
			{
				// Setting DialogResult closes the window and returns true to the caller.
				DialogResult = true;
			}
		}

		private void SetCurrentAndNextOrClose(UIConflictResolver.ConflictResolution resolution)
		{
			List<UIConflictResolver.ConflictDescription> conflicts = ((UIConflictResolver)DataContext).Conflicts;
			// GetDefaultView returns the same view for the same list, so CurrentItem matches the
			// position that GoNext moves.
			ICollectionView dataView = CollectionViewSource.GetDefaultView(conflicts);
			((UIConflictResolver.ConflictDescription)dataView.CurrentItem).Resolution = resolution;
			GoNextOrClose();
		}


		private void UseLocal_Click(object sender, RoutedEventArgs e)
		{
			SetCurrentAndNextOrClose(UIConflictResolver.ConflictResolution.UseLocal);
		}

		private void UseRemote_Click(object sender, RoutedEventArgs e)
		{
			SetCurrentAndNextOrClose(UIConflictResolver.ConflictResolution.UseRemote);
		}

		#endregion

		#endregion
	}
}
