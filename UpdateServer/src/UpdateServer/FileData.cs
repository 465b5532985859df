/*
 * Row model for a file in a profile, meant for data binding. Only Active raises PropertyChanged,
 * so only that property updates a bound view when set in code.
 */
using System.ComponentModel;

namespace UpdateServer
{
    class FileData : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public string Path { get; set; }
        public string Filename { get; set; }
        public string Profile { get; set; }
        private bool _active;
        public bool Active
        {
            get { return _active; }
            set
            {
                _active = value;
                OnPropertyChanged("Active");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Filename is not set here; _active is assigned directly, so construction raises no event.
        /// </summary>
        public FileData(int id, string path, string profile, bool active = true)
        {
            Id = id;
            Path = path;
            Profile = profile;
            _active = active;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied first, so an unsubscribe between the check and the call can't
            // leave it null.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
