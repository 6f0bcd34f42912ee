/*
 * Represents a chat user as shown in the online and conversation lists, with string fields filled
 * from server XML attributes. Most setters raise PropertyChanged under the property's name;
 * isInvited, secure and id only store the value, so views bound to them are not refreshed when
 * they change. Identity for collection lookups is the triple id, unread and con, so the same user
 * with a different unread count or con value counts as a different profile.
 */
using System;
using System.ComponentModel;

namespace TALK
{
    public class profile : INotifyPropertyChanged, IEquatable<profile>
    {
        private bool _isInvited;
        public bool isInvited
        {
            get { return _isInvited; }
            set { _isInvited = value; }
        }
        /// <summary>
        /// Starts as an empty string instead of null.
        /// </summary>
        private string _conversationEnCours = "";
        public string conversationEnCours
        {
            get { return _conversationEnCours; }
            set { _conversationEnCours = value; RaisePropertyChanged("conversationEnCours"); }
        }
        private string _pseudo;
        public string pseudo
        {
            get { return _pseudo; }
            set { _pseudo = value; RaisePropertyChanged("pseudo"); }
        }
        /// <summary>
        /// Kept as the raw attribute text; part of the equality key, so changing it changes which
        /// collection entries this profile matches.
        /// </summary>
        private string _unread;
        public string unread
        {
            get { return _unread; }
            set { _unread = value; RaisePropertyChanged("unread"); }
        }
        private string _country;
        public string country
        {
            get { return _country; }
            set { _country = value; RaisePropertyChanged("country"); }
        }
        /// <summary>
        /// Holds a flag image file name derived from the country code by GetPrivateConv.
        /// </summary>
        private string _pcountry;
        public string pcountry
        {
            get { return _pcountry; }
            set { _pcountry = value; RaisePropertyChanged("pcountry"); }
        }
        private string _secure;
        public string secure
        {
            get { return _secure; }
            set { _secure = value; }
        }
        /// <summary>
        /// Part of the equality key; changing it after the profile is stored in a collection
        /// changes which entries it matches.
        /// </summary>
        private string _id;
        public string id
        {
            get { return _id; }
            set { _id = value; }
        }
        private string _picture;
        public string picture
        {
            get { return _picture; }
            set { _picture = value; RaisePropertyChanged("picture"); }
        }
        private string _latitude;
        public string latitude
        {
            get { return _latitude; }
            set { _latitude = value; RaisePropertyChanged("latitude"); }
        }
        private string _age;
        public string age
        {
            get { return _age; }
            set { _age = value; RaisePropertyChanged("age"); }
        }
        /// <summary>
        /// Display string that GetPrivateConv builds from age and a localized label.
        /// </summary>
        private string _page;
        public string page
        {
            get { return _page; }
            set { _page = value; RaisePropertyChanged("page"); }
        }
        private string _sexe;
        public string sexe
        {
            get { return _sexe; }
            set { _sexe = value; RaisePropertyChanged("sexe"); }
        }
        private string _psexe;
        public string psexe
        {
            get { return _psexe; }
            set { _psexe = value; RaisePropertyChanged("psexe"); }
        }
        private string _desc;
        public string desc
        {
            get { return _desc; }
            set { _desc = value; RaisePropertyChanged("desc"); }
        }
        /// <summary>
        /// Compared in Equals together with id and unread.
        /// </summary>
        private string _con;
        public string con
        {
            get { return _con; }
            set { _con = value; RaisePropertyChanged("con"); }
        }

        /// <summary>
        /// Skips raising when no handler is attached.
        /// </summary>
        private void RaisePropertyChanged(
            string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        #region IEquatable Members

        /// <summary>
        /// Compares id, unread and con with ordinal string equality; two profiles whose three
        /// fields are all null are equal. ObservableCollection's Contains and IndexOf use this
        /// method because the type implements IEquatable&lt;profile&gt;; the class overrides
        /// neither Equals(object) nor GetHashCode, so only comparisons that go through IEquatable
        /// see this equality.
        /// </summary>
        public bool Equals(profile other)
        {
            if (other.id == this.id && other.unread == this.unread && other.con == this.con)
            {
                return true;
            }
            else
                return false;

        }

        #endregion

    }
}
