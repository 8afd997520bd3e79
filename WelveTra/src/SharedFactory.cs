/*
 * Builds persistence managers by type and hands the caller's lock object to each manager, so the
 * caller and the manager synchronize on one lock.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.Json;

namespace WelveTra
{
    /// <summary>
    /// Factory class that is used to construct Manager classes.
    /// </summary>
    public class SharedFactory
    {
        #region Public Static Methods

        #region CreatePersistenceManager
        public static IPersistenceManager CreatePersistenceManager(PersistenceManagerType managerType, object synchronizationObject)
        {
            lock (synchronizationObject)
            {
                IPersistenceManager persistenceManager = null ;

                // Only PersistenceManagerType.File yields a manager; any other value returns null,
                // so callers must pass File.
                if (managerType == PersistenceManagerType.File)
                {
                    persistenceManager = new PersistenceFileManager(synchronizationObject);
                }

                return persistenceManager;
            }
        }
        #endregion CreatePersistenceManager

        #endregion Public Static Methods
    }
}
