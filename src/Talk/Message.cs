/*
 * Holds one chat message for data binding: each setter stores its value and raises PropertyChanged
 * under the property's name, so bound views refresh when a field changes. The four is* flags mark
 * which kind of content the message carries, and the view model that parses server XML sets at
 * most one of them to true. Equality and hashing rest on id alone, so collections treat two
 * messages with the same id as the same message regardless of text, date or flags.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;

namespace TALK
{
    public class message : INotifyPropertyChanged, IEquatable<message>
    {
        private bool _isWav;
        public bool isWav
        {
            get { return _isWav; }
            set { _isWav = value; RaisePropertyChanged("isWav"); }
        }
        private bool _isText;
        public bool isText
        {
            get { return _isText; }
            set { _isText = value; RaisePropertyChanged("isText"); }
        }
        private bool _isPic;
        public bool isPic
        {
            get { return _isPic; }
            set { _isPic = value; RaisePropertyChanged("isPic"); }
        }
        private bool _isEmo;
        public bool isEmo
        {
            get { return _isEmo; }
            set { _isEmo = value; RaisePropertyChanged("isEmo"); }
        }
        private DateTime _date;
        public DateTime date
        {
            get { return _date; }
            set { _date = value; RaisePropertyChanged("date"); }
        }
        private string _pseudo;
        public string pseudo
        {
            get { return _pseudo; }
            set { _pseudo = value; RaisePropertyChanged("pseudo"); }
        }
        /// <summary>
        /// Stores the read marker as the raw text of the server attribute, not as a bool.
        /// </summary>
        private string _isRead;
        public string isRead
        {
            get { return _isRead; }
            set { _isRead = value; RaisePropertyChanged("isRead"); }
        }
        private string _msg;
        public string msg
        {
            get { return _msg; }
            set { _msg = value; RaisePropertyChanged("msg"); }
        }
        private string _wav;
        public string wav
        {
            get { return _wav; }
            set { _wav = value; RaisePropertyChanged("wav"); }
        }
        private string _pic;
        public string pic
        {
            get { return _pic; }
            set { _pic = value; RaisePropertyChanged("pic"); }
        }
        private string _from;
        public string from
        {
            get { return _from; }
            set { _from = value; RaisePropertyChanged("from"); }
        }
        private string _id;
        public string id
        {
            get { return _id; }
            set { _id = value; RaisePropertyChanged("id"); }
        }
        /// <summary>
        /// Checks for subscribers before raising, so setting properties on a message nothing is
        /// bound to does no more than store the value.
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
        /// Two messages are equal when their id strings match, two null ids included; text, date,
        /// sender and flags play no part.
        /// </summary>
        public bool Equals(message other)
        {
            if (other.id == this.id)
            {
                return true;
            }
            else
                return false;

        }

        /// <summary>
        /// Forwards to the typed Equals so object-based comparisons agree with it; any object that
        /// is not a message is unequal.
        /// </summary>
        public override bool Equals(object obj) => obj is message other && Equals(other);

        /// <summary>
        /// Hashes id only, matching Equals; a null id hashes to 0, so all messages without an id
        /// share one hash value.
        /// </summary>
        public override int GetHashCode() => id == null ? 0 : id.GetHashCode();

        #endregion


    }
}
