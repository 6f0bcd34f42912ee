/*
 * Pairs a country code with a flag image path for binding; both setters raise PropertyChanged
 * under the property's name.
 */
using System.ComponentModel;


namespace TALK
{
    public class country : INotifyPropertyChanged
    {
        /// <summary>
        /// Assigns through the properties, so PropertyChanged is raised, though no handler can be
        /// attached yet while the constructor runs.
        /// </summary>
        public country(string countryCode, string flagImage)
        {
            code = countryCode;
            source = flagImage;
        }

        private string _code;
        public string code
        {
            get { return _code; }
            set { _code = value; RaisePropertyChanged("code"); }
        }

        private string _source;
        public string source
        {
            get { return _source; }
            set { _source = value; RaisePropertyChanged("source"); }
        }

        private void RaisePropertyChanged(
    string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
