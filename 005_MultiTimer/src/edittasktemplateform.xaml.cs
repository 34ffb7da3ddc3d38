/*
 * A WPF dialog that creates or edits a TaskTemplate inside a repository transaction. The
 * transaction opens on Loaded. A null client or project is replaced with a "(none)" placeholder so
 * the combo boxes can show it. Ok_Click turns the placeholders back into null, saves and commits.
 * The Closed handler then deals with a transaction that Ok_Click did not commit. Sound files can
 * be picked and previewed through the shared PlaySoundController.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LorriNo.Core.ActionInterfaces;
using LorriNo.Core.DataAccess;
using LorriNo.Wpf.Basic;
using LorriNo.Wpf.CommonDialogs;
using LorriNo.Wpf.Controls;
using LorriNo.Wpf.GenericControllers;
using LorriNo.Wpf.UIInterfaces;

namespace MultiTimer
{
public partial class EditTaskTemplateForm : Window , IObjectEditor<TaskTemplate>
{
	
	ObservableCollection<ClientData> _allClients;
	ObservableCollection<ProjectData> _allProjects;
	Repository _repository;
	object _creationParameter;

	DbTransaction _transaction;
	IFactory<TaskTemplate> _templateFactory;
	IFactory<ProjectData> _projectFactory;
	IFactory<ClientData> _clientFactory;
	public PlaySoundController PlaySound { get { return _playSound; }}
	PlaySoundController _playSound;
	/// <summary>
	/// Placeholder objects that stand for "no client" and "no project". They are found again by
	/// reference comparison.
	/// </summary>
	ClientData _clientNullMarker;
	ProjectData _projectNullMarker;

	 EditTaskTemplateForm(Repository repository,
                        IFactory<TaskTemplate> templateFactory,
                        IFactory<ProjectData> projectFactory,
                        IFactory<ClientData> clientFactory,
                        PlaySoundController playSound)
	{
		_repository = repository;
		_templateFactory = templateFactory;
		_playSound = playSound;
		_projectFactory = projectFactory;
		_clientFactory = clientFactory;

		// Failures reported through PlayResult are shown to the user by PlaySound_PlayResult.
		_playSound.PlayResult += PlaySound_PlayResult;

		InitializeComponent();

		// This runs after InitializeComponent, because ClientList and ProjectList only exist once
		// the XAML has loaded.
		_allClients = AddNull(_repository.FindActive<ClientData>(), _clientFactory,
		                      out _clientNullMarker);
		_allProjects = AddNull(_repository.FindActive<ProjectData>(), _projectFactory,
		                       out _projectNullMarker);

		ClientList.ItemsSource = _allClients;
		ProjectList.ItemsSource = _allProjects;

		ColorList.ItemsSource = ColorHelper.Colors;
	}

	void EditTaskForm_Closed(object sender, EventArgs e)
	{
		if (_transaction != null) // at this point we have my marker, or whatever set selected (which might be true null)
		{
			// A template whose DbId is still -1 is not saved here. The transaction is disposed
			// either way, and the field is cleared.
			if (TaskTemplate.DbId != -1)
			{
				_repository.Save(new object[] { TaskTemplate });
			}
			_transaction.Dispose();
			_transaction = null;
		}
	}

	ObservableCollection<T> AddNull<T>(IList<T> list, IFactory<T> factory, out T nullMarker)
		where T : ILookupObject
	{
		// The repository list is copied, so inserting the placeholder leaves the repository's own
		// list unchanged.
		var result =
			new ObservableCollection<T>(new List<T>(list));
		nullMarker = factory.Create();
		// The Name is set by reflection, so T must have a public settable Name property; otherwise
		// GetProperty returns null and SetValue throws.
		typeof (T).GetProperty("Name").SetValue(nullMarker, "(none)", null);
		// At index 0 the placeholder is the first entry in the list.
		result.Insert(0, nullMarker);
		return result;
	}

	public TaskTemplate TaskTemplate
	{
		get { return (TaskTemplate) GetValue(TaskTemplateProperty); }
		set { SetValue(TaskTemplateProperty, value); }
	}

	void EditTaskForm_Loaded(object sender, RoutedEventArgs e)
	{
		// This transaction stays open until Ok_Click commits it or EditTaskForm_Closed disposes
		// it.
		_transaction = _repository.BeginTransaction();
		WpfHelper.RemoveMin(this);
		if (TaskTemplate == null)
		{
			TaskTemplate = _templateFactory.Create();
		}
		// A missing client or project is swapped for its placeholder before binding, so the combo
		// box has an item to select.
		if (TaskTemplate.Client == null)
		{
			TaskTemplate.Client = _clientNullMarker;
		}
		if (TaskTemplate.Project == null)
		{
			TaskTemplate.Project = _projectNullMarker;
		}
		// The template becomes the binding source; the sound handlers read it back through
		// DataContext.
		DataContext = TaskTemplate;
		NewTaskName.Focus();
	}

	void Ok_Click(object sender, RoutedEventArgs e)
	{
		// HACK: Force validation even if name is not out of focus
		if (NewTaskName.IsFocused)
		{
			NewTaskComment.Focus();
		} else
		{
			NewTaskName.Focus();
		}

		if (!_validationFrame.ValidateWithUi(this))
		{
			return;
		}

		// The placeholders must become null again before saving, so they are never persisted as
		// references.
		if (TaskTemplate.Client == _clientNullMarker)
		{
			TaskTemplate.Client = null;
		}
		if (TaskTemplate.Project == _projectNullMarker)
		{
			TaskTemplate.Project = null;
		}


		_repository.Save(new object[] { TaskTemplate });
		_transaction.Commit();
		// Clearing the field stops EditTaskForm_Closed from saving or disposing an already
		// committed transaction.
		_transaction = null;
		DialogResult = true;
	}

	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
	}

	private void BrowseForSound_Click(object sender, RoutedEventArgs e)
	{
		var dlg = new OpenFileDialog();
		dlg.CheckFileExists = true;
		dlg.Filter = "WAVE Files (*.wav)|*.wav"
		             + "|MP3 Files (*.mp3)|*.mp3"
		             + "|Windows Media Audio Files (*.wma)|*.wma";
		dlg.DefaultExt = "wav";
		// The template's SoundFile changes only when the user confirms; a cancelled dialog returns
		// false or null.
		bool? result = dlg.ShowDialog(this);
		if (result == true)
		{
			((TaskTemplate) DataContext).SoundFile = dlg.FileName;
		}
	}

	void PlaySound_Click(object sender, RoutedEventArgs e)
	{
		// The button toggles: a click while playing stops playback and does not start a new sound.
		if (PlaySound.Playing)
		{
			PlaySound.Stop();
			return;
		}
		var s = ((TaskTemplate) DataContext).SoundFile;
		if (string.IsNullOrEmpty(s))
		{
			MessageBox.Show
				("You didn't set a sound file",
				 "Error Playing File",
				 MessageBoxButton.OK,
				 MessageBoxImage.Error);

			return;
		}
		// Errors thrown by Play itself are caught here; failures raised through PlayResult are
		// shown by PlaySound_PlayResult.
		try
		{
			PlaySound.Play(s);
		}
		catch (Exception x)
		{
			MessageBox.Show
				("Can't play that sound file\nDetails: " + x.Message,
				 "Error Playing File",
				 MessageBoxButton.OK,
				 MessageBoxImage.Error);
		}
	}

	private void PlaySound_PlayResult(object sender, PlaySoundController.PlayResultEventArgs e)
	{
		if (!e.Success)
		{
			MessageBox.Show
				("Can't play that sound file\nDetails: " + e.Error.Message,
				 "Error Playing File",
				 MessageBoxButton.OK,
				 MessageBoxImage.Error);
		}
	}

	void NewClient(object sender, RoutedEventArgs e)
	{
		// Creating the client is left to EditTaskForm.AddClient. The callback then selects the
		// resulting client on the edited template.
		EditTaskForm.AddClient(this, _repository, _clientFactory, _allClients,
		                       delegate(ClientData c) { TaskTemplate.Client = c; });
	}

	void NewProject(object sender, RoutedEventArgs e)
	{
		EditTaskForm.AddProject(this, _repository, _projectFactory, _allProjects,
		                        delegate(ProjectData p) { TaskTemplate.Project = p; });
	}

	object IObjectEditorBase.CreationParameter { get { return _creationParameter; } set { _creationParameter = value; } }
	object IObjectEditorBase.EditedObject { get { return TaskTemplate; } set { TaskTemplate = (TaskTemplate) value; } }

	bool IObjectEditorBase.ShowDialog(Window owner)
	{
		Owner = owner;
		var result = ShowDialog();
		// A null dialog result counts as false, so only an explicit Ok reports success.
		return result.HasValue && result.Value;
	}

	/// <summary>
	/// TaskTemplate is a dependency property, so assigning a new template raises WPF
	/// property-change handling for bindings.
	/// </summary>
	public static readonly DependencyProperty TaskTemplateProperty =
		DependencyProperty.Register("TaskTemplate", typeof (TaskTemplate), typeof (EditTaskTemplateForm));
}
}
