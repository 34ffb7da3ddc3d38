/*
 * Wraps one MediaPlayer. Play opens and starts a file and sets Playing; the player's ended or
 * failed events close the media, clear Playing and report the outcome through PlayResult. Stop
 * closes the media and clears Playing without raising PlayResult.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using LorriNo.Core.IoC;

namespace LorriNo.Wpf.GenericControllers
{
    /// <summary>
    /// Plays one sound file at a time for the whole program; PlayResult tells how each playback
    /// ended.
    /// </summary>
    [ServiceProvider(ReusePolicy.SaveAndUseExisting)]
    public class PlaySoundController : INotifyPropertyChanged
    {
        /// <summary>
        /// Success is true when the media played to its end; Error holds the player's exception on
        /// failure and is null otherwise.
        /// </summary>
        public class PlayResultEventArgs : EventArgs
        {
            public bool Success;
            public Exception Error;
        }

        /// <summary>
        /// The single player shared by all calls; playing a new file replaces whatever was loaded,
        /// and the earlier playback reports no result.
        /// </summary>
        private readonly MediaPlayer _player = new MediaPlayer();
        private bool _playing;

        public PlaySoundController()
        {
            _player.MediaEnded += (sender, e) => Finish(true, null);
            _player.MediaFailed += (sender, e) => Finish(false, e.ErrorException);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<PlayResultEventArgs> PlayResult;

        public bool Playing
        {
            get { return _playing; }
            private set
            {
                _playing = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Playing"));
            }
        }

        /// <summary>
        /// Throws when the file doesn't exist; other failures come through PlayResult.
        /// </summary>
        public void Play(string file)
        {
            // MediaPlayer.Open loads asynchronously, so an unplayable file reaches PlayResult as a
            // failure rather than throwing here.
            if (!File.Exists(file))
                throw new FileNotFoundException("The sound file doesn't exist", file);
            // The Uri needs an absolute path, so a relative one is resolved against the current
            // directory.
            _player.Open(new Uri(Path.GetFullPath(file)));
            _player.Play();
            Playing = true;
        }

        public void Stop()
        {
            _player.Stop();
            _player.Close();
            Playing = false;
        }

        private void Finish(bool success, Exception error)
        {
            _player.Close();
            Playing = false;
            if (PlayResult != null)
                PlayResult(this, new PlayResultEventArgs { Success = success, Error = error });
        }
    }
}
