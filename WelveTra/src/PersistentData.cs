using System;
using System.Linq;
using System.Text;
using System.IO;

namespace WelveTra
{
    /// <summary>
    /// Class that exists as a base class over which data session
    /// classes can be built.
    /// </summary>
    /// <remarks>
    /// This class defines common data types and common methods that are required
    /// thus making the design much simpler for derived classes.
    /// </remarks>
    public abstract class PersistentData<T>
    {
        #region Private Variables

        /// <summary>
        /// Shared with every manager this instance creates; replacing it through SyncRoot affects
        /// only managers created after the change.
        /// </summary>
        private object _syncRoot = new object();
        private PersistenceManagerType _managerType;
        private IPersistenceManager _persistenceManager;
        private T _content;
        private MemoryStream   _contentStream;
        private System.Text.Encoding _contentEncoding;
        private SerializationType _serializationType;
        /// <summary>
        /// Create is the default, so each save replaces the file; a read takes the whole file as
        /// one object.
        /// </summary>
        FileMode _persistenceMode = FileMode.Create;
        string _fileName;

        #endregion Private Variables

        #region Public Properties
        /// <summary>
        /// This exposes the underlying object onto which synchronization happens.
        /// </summary>
        public object SyncRoot
        {
            get { return _syncRoot; }
            set { _syncRoot = value; }
        }

        /// <summary>
        /// Get/Set the persistence manager type.
        /// </summary>
        public virtual PersistenceManagerType ManagerType
        {
            get
            {
                return _managerType;
            }
            set
            {
                _managerType = value;
            }
        }
        /// <summary>
        /// Get/Set the PersistenceManager.
        /// </summary>
        public virtual IPersistenceManager PersistenceManager
        {
            get
            {
                return _persistenceManager;
            }
            set
            {
                _persistenceManager = value;
            }
        }

        public virtual T Content
        {
            get
            {
                return _content;
            }
            set
            {
                _content = value;
            }
        }

        public virtual MemoryStream ContentStream
        {
            get
            {
                return _contentStream;
            }
            set
            {
                _contentStream = value;
            }
        }

        public virtual System.Text.Encoding ContentEncoding
        {
            get
            {
                return _contentEncoding;
            }
            set
            {
                _contentEncoding = value;
            }
        }
        public virtual SerializationType SerializationType
        {
            get
            {
                return _serializationType;
            }
            set
            {
                _serializationType = value;
            }
        }
        /// <summary>
        /// FileName in case of persistence by file.
        /// </summary>
        public virtual string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public FileMode PersistenceMode
        {
            get { return _persistenceMode; }
            set { _persistenceMode = value; }
        }

        #endregion Public Properties

        #region Constructor
        public PersistentData()
            : this(FileMode.Create) { }

        public PersistentData(FileMode persistenceMode)
        {
            lock (_syncRoot)
            {
                // Initialize all important fields to default values
                if (string.IsNullOrEmpty(_fileName))
                {
                    _fileName = "data.dat";
                }

                try
                {
                    _content = default(T);
                }
                catch { }

                // Created even though reads and writes replace it, so ContentStream is never null
                // straight after construction.
                _contentStream = new MemoryStream();
                _contentEncoding = System.Text.Encoding.UTF8;
                _serializationType = SerializationType.Binary;
                _persistenceMode = persistenceMode;
                // Builds a manager at once, so PersistenceManager is usable before the first save
                // or load.
                InitializePersistenceManager(persistenceMode);
            }
        }
        #endregion Constructor

        #region Public Functions

        /// <summary>
        /// This function serializes the data to the specified layer 
        /// pointed to by the persistence manager
        ///  
        /// This function throws an exception to indicate either the
        /// disk is running out of space or if the governing provider 
        /// fails or does not have sufficient confidentiality or integratity
        /// permissions.
        /// </summary>
        public virtual void PersistToStorage()
        {
            lock (_syncRoot)
            {
                // Runs before the try, so a space error is raised even before any manager or
                // stream work begins.
                DiskHelper.EnsureEnoughSpaceRaiseError();
                try
                {
                    // A fresh manager is built on every call, so a change to FileName or
                    // PersistenceMode takes effect on the next save.
                    InitializePersistenceManager(_persistenceMode);
                    // Serialization replaces _contentStream with a new stream, and the old stream
                    // is not disposed here.
                    ContentToStream();
                    _persistenceManager.Persist(_contentStream);
                    // Resets the stream after writing so the serialized bytes are not kept in
                    // memory between saves.
                    InitializeStream();
                }
                catch (Exception) { throw; }
            }
        }

        /// <summary>
        /// Retrieve the contents from the underlying storage provider.
        /// 
        /// This function throws an exception to indicate either the
        /// disk is running out of space or if the governing provider 
        /// fails or does not have sufficient confidentiality or integratity
        /// permissions.
        /// </summary>
        public virtual bool ReadFromStorage()
        {
            bool toReturn = false;
            lock (_syncRoot)
            {
                DiskHelper.EnsureEnoughSpaceRaiseError();
                try
                {
                    // Any failure below, including a missing manager, is swallowed and reported
                    // only as a false result.
                    InitializePersistenceManager(_persistenceMode);
                    // Starts from an empty stream so that bytes from an earlier save or load
                    // cannot mix with the file's contents.
                    InitializeStream();
                    _persistenceManager.Retrieve(ref _contentStream);
                    ContentFromStream();
                    // True means no exception occurred; a missing file still returns true with
                    // Content left unchanged.
                    toReturn = true;
                }
                catch { }
            }
            return toReturn;
        }
        #endregion Public Functions

        #region Private/Protected Methods
        
        /// <summary>
        /// This functions serializes the content into the content stream.
        /// </summary>
        private void ContentToStream()
        {
            // Serialize the content to the internal memory stream
            _contentStream = SerializationHelper.Serialize(_content, _serializationType, _contentEncoding);
        }


        /// <summary>
        /// This function deserializes the content from the content stream to the
        /// specific content value
        /// </summary>
        private void ContentFromStream()
        {
            // An empty stream, such as one from a missing file, leaves Content untouched rather
            // than resetting it.
            if (_contentStream != null && _contentStream.Length > 0)
            {
                Object obj = SerializationHelper.DeSerialize(_contentStream, _serializationType, _contentEncoding, typeof(T));
                
                if (obj != null)
                {
                    // StringBuilder content is rebuilt from the string form of the result; the
                    // check matches on the type name, not the exact type.
                    if (typeof(T).Name.ToLower().Contains("stringbuilder"))
                    {
                        _content = (T)(object)new StringBuilder(obj.ToString());
                    }
                    else
                    {
                        _content = (T)obj;
                    }
                }
            }
        }

        /// <summary>
        /// Function resets/initializes the content stream.
        /// </summary>
        private void InitializeStream()
        {
            if (_contentStream != null)
            {
                _contentStream.Dispose();
            }

            _contentStream = new MemoryStream();
        }

        /// <summary>
        /// Function initializes the persistence manager as per the appropriate
        /// persistence mode set and the associated attribute values.
        /// </summary>
        protected void InitializePersistenceManager(FileMode persistenceMode)
        {
            // Always uses file storage, whatever value was previously set on ManagerType.
            _managerType = PersistenceManagerType.File;

            _persistenceManager = SharedFactory.CreatePersistenceManager(_managerType, _syncRoot);
            _persistenceManager.StoreUri = _fileName;
            // The mode passed in is copied to the manager, so a later change to PersistenceMode
            // has no effect until this runs again.
            _persistenceManager.PersistenceMode = persistenceMode;
        }

        protected virtual string[] StringSeparator
        {
            get
            {
                return new string[] { Environment.NewLine };
            }
        }

        #endregion
    }
}
