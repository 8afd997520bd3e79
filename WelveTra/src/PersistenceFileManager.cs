/*
 * Stores and reloads a byte payload in one file whose path is rebuilt from StoreUri on every use.
 * Persist copies a whole MemoryStream into the file through InitializeStore using PersistenceMode,
 * and Retrieve copies the whole file into the caller's stream; CanPersist and CanRetrieve gate
 * those two, and RefreshStore deletes the file. Every operation locks on _syncRoot, which a
 * constructor may take from the caller so owner and manager share one lock; C# locks are
 * reentrant, so an owner already holding it can call in from the same thread.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace WelveTra
{
    /// <summary>
    /// Persistence manager that operates over the file based persistence.
    /// </summary>
    public class PersistenceFileManager : IPersistenceManager
    {
        #region IPersistenceManager Members
        #region Private Variables
        string _storeUri;
        System.Text.Encoding _encoding;
        /// <summary>
        /// Holds only the last computed path; FullPath rebuilds it on every read, so it follows any
        /// change to StoreUri or UseDefaultPath.
        /// </summary>
        string _fullPath;
        bool _useDefaultPath = true;
        /// <summary>
        /// With Append, each successful Persist adds its bytes after whatever the file already
        /// holds.
        /// </summary>
        FileMode _fileMode = FileMode.Append;
        /// <summary>
        /// Per-instance lock by default; the constructors taking a synchronization object replace
        /// it.
        /// </summary>
        private object _syncRoot = new object();
        #endregion Private Variables

        #region Constructors
        public PersistenceFileManager() { }

        public PersistenceFileManager(object synchronizationObject, bool useDefaultPath)
        {
            _syncRoot = synchronizationObject;
            _useDefaultPath = useDefaultPath;
        }

        /// <summary>
        /// Leaves UseDefaultPath at its default of true, so paths resolve under the working
        /// subdirectory.
        /// </summary>
        public PersistenceFileManager(object synchronizationObject)
        {
            _syncRoot = synchronizationObject;
        }
        #endregion Constructors

        #region Public Properties

        public System.Text.Encoding ContentEncoding
        {
            get
            {
                return _encoding;
            }
            set
            {
                _encoding = value;
            }
        }

        public bool UseDefaultPath
        {
            get
            {
                return _useDefaultPath;
            }
            set
            {
                _useDefaultPath = value;
            }
        }

        public string StoreUri
        {
            get
            {
                return _storeUri;
            }
            set
            {
                _storeUri = value;
            }
        }

        public FileMode PersistenceMode
        {
            get
            {
                return _fileMode;
            }
            set
            {
                _fileMode = value;
            }
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// Persist the underlying contents to a persistence layer
        /// </summary>
        /// <param name="contents">
        /// The stream to obtain contents from that will be persisted
        /// </param>
        public bool Persist(MemoryStream contents)
        {
            lock (_syncRoot)
            {
                // Set to true once the content is written.
                bool toReturn = false;
                // Returns false without touching the disk when no path can be formed or the
                // payload is null or empty; errors from opening or writing the file propagate as
                // exceptions.
                if (CanPersist()
                    &&
                    contents != null && contents.Length > 0)
                {
                    // Rewinds first, since a freshly written stream sits at its end and reading
                    // from there would copy nothing.
                    contents.Position = 0;
                    byte[] contentBytes = new byte[(int)contents.Length];
                    contents.Read(contentBytes, 0, contentBytes.Length);

                    using (FileStream fileStream = InitializeStore(false, _fileMode))
                    {
                        if (fileStream.CanWrite)
                        {
                            fileStream.Write(contentBytes, 0, contentBytes.Length);
                            toReturn = true;
                        }
                        contentBytes.Initialize();
                    }
                }
                return toReturn;
            }
        }

        /// <summary>
        /// Retrieve contents from the persistence layer into the appropriate stream
        /// </summary>
        /// <param name="contentStream">
        /// The stream that will receive the content retrieved from the persistence layer
        /// </param>
        public void Retrieve(ref MemoryStream contentStream)
        {
            lock (_syncRoot)
            {
                // Initialize the memory stream regardless, out of respect to the calling function
                if (contentStream == null)
                {
                    contentStream = new MemoryStream();
                }

                // When the file does not exist the stream comes back unchanged.
                if (CanRetrieve())
                {
                    // Opened with FileMode.Open, so a file deleted between CanRetrieve and this
                    // call raises an exception to the caller.
                    using (FileStream fileStream = InitializeStore(true, FileMode.Open))
                    {
                        if (fileStream.CanRead)
                        {
                            byte[] contentBytes = new byte[(int)fileStream.Length];
                            fileStream.Read(contentBytes, 0, contentBytes.Length);
                            // Bytes go in at the stream's current position and Position is not
                            // reset, so a caller must rewind before reading what was loaded.
                            contentStream.Write(contentBytes, 0, contentBytes.Length);
                            contentBytes.Initialize();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// State variable to indicate whether the persist operation can be
        /// performed.
        /// </summary>
        public bool CanPersist()
        {
            lock (_syncRoot)
            {
                return !String.IsNullOrEmpty(FullPath);
            }
        }

        /// <summary>
        /// State variable to indicate whether the retrieve operation can be
        /// performed.
        /// </summary>
        public bool CanRetrieve()
        {
            lock (_syncRoot)
            {
                // Unlike CanPersist, this also requires the file to exist, because reading opens
                // it with FileMode.Open.
                return !String.IsNullOrEmpty(FullPath) && File.Exists(FullPath);
            }

        }

        /// <summary>
        /// Function to initialize the store 
        /// </summary>
        public FileStream InitializeStore(bool isForRead, FileMode mode)
        {
            lock (_syncRoot)
            {
                FileStream fileStream = null;

                // Returns null when StoreUri is empty; Persist and Retrieve reach this only after
                // their Can checks have confirmed a non-empty path.
                if (!String.IsNullOrEmpty(_storeUri))
                {
                    if (isForRead)
                    {
                        // FileShare.ReadWrite lets other handles read and write the same file
                        // while this one is open.
                        fileStream = new FileStream(FullPath,
                            mode,
                            FileAccess.Read,
                            FileShare.ReadWrite);
                    }
                    else
                    {
                        fileStream = new FileStream(FullPath,
                            mode,
                            FileAccess.Write,
                            FileShare.ReadWrite);
                    }
                }

                return fileStream;
            }
        }

        public bool RefreshStore()
        {
            lock (_syncRoot)
            {
                // A missing file counts as success; only a failed delete returns false.
                if (File.Exists(FullPath))
                {
                    try
                    {
                        File.Delete(FullPath);
                    }
                    catch (Exception)
                    { return false; }
                }
            }

            return true;
        }
        #endregion Public Functions

        public string FullPath
        {
            get
            {
                if (String.IsNullOrEmpty(_storeUri))
                {
                    _fullPath = String.Empty;
                }
                else if (this.UseDefaultPath)
                {
                    // Example: StoreUri "data.dat" with UseDefaultPath true gives the working
                    // subdirectory, a backslash, then "data.dat"; with it false, "data.dat" is
                    // used as given.
                    _fullPath = String.Format("{0}\\{1}", DiskHelper.GetWorkingSubdirectory(), _storeUri);
                }
                else
                {
                    _fullPath = _storeUri;
                }

                return _fullPath;
            }
        }
        #endregion IPersistenceManager Members
    }
}
