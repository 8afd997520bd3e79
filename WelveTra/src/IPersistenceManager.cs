using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace WelveTra
{
    /// <summary>
    /// Defines the persistence type of the PersistenceManager
    /// </summary>
    /// <remarks>
    ///		PersistenceManager.File - Represents a persistence manager that perists data
    ///								to a physical file; typically uses IsolatedStorageFile for file persistence.
    /// 
    ///		PersistenceManager.Database - Not present in this release
    /// </remarks>
    /// <example>
    ///		Look up IPersistencemanager.FileMode to see a sample usage of persistence types.
    /// </example>
    public enum PersistenceManagerType
    {
        /// <summary>
        /// Explicit values keep any stored or passed number meaning the same kind. Add new kinds at
        /// the end rather than renumbering.
        /// </summary>
        File = 0,
        Database = 1
    }

    /// <summary>
    /// Defines the serialization type of the persistence manager - XML or SOAP or Binary.
    /// </summary>
    /// <remarks>
    ///	XML - basic XML serialization where only Public Fields or Public Properties are serialized.
    ///			You need to be careful when you use classes containing other complex collection types
    ///			which are not directly serializable - for example, Hashtable is something which is 
    ///			not directly serializable - ArrayList is however a serializable class.
    ///		
    ///	SOAP - similar to XML serialization except it serializes even member fields and not just 
    ///			public properties and public fields. 
    ///			More - http://samples.gotdotnet.com/quickstart/howto/doc/serialization/soapformattervsxmlserializer.aspx
    /// 
    ///	Binary - performs binary serialization. See .NET Help files for more information.
    ///
    /// Plain Text - Performs plain text serialization. Meaning, it allows you to serialize/de-serialize non-xml or
    ///                  simple text formats as-is into byte streams).
    /// </remarks>
    public enum SerializationType
    {
        /// <summary>
        /// Numbered explicitly for the same reason as PersistenceManagerType. Reordering or
        /// renumbering would change what existing numeric values select.
        /// </summary>
        XML = 0,
        SOAP = 1,
        Binary = 2,
        PlainText = 3,
    }

    /// <summary>
    /// This is an interface that defines the primary API for serialization.
    /// </summary>
    /// <remarks>
    /// It is primarily used by the ISerialization (and the concrete implementation XmlSerialization), and each has one and only one method -
    /// Serialize(...) and Deserialize(...). They accept objects that are of type - PersistenceManager and Stream.
    /// </remarks>
    public interface IPersistenceManager
    {
        /// <summary>
        /// Represents the writing mode for this persistence manager.
        /// </summary>
        /// <remarks>
        /// Reading and writing to a persistence medium can occur in several different
        /// modes. One can create a new file to write to, or, if a file with same name
        /// already exists, simply overwrite the file contents. Or one can append to the end of the
        /// existing file etc. This property exposes these file modes - see .NET help files on 
        /// <c>System.IO.FileMode</c> topic for more info on available file modes.
        /// Also see 'EXAMPLE' section.
        /// When using databases, you can pass information programmatically to the store initializer, and use
        /// this file mode parameter to figure out how to act.
        /// </remarks>
        /// <example>
        /// The following sample illustrates the use of FileMode and PersistenceManagerType
        /// <code>
        ///     public class TestClass
        ///     {
        ///         public void TestFunction()
        ///         {
        ///             IPersistenceManager pMgr = new FilePersistenceManager();
        ///             ISerialization ser1 = new XmlSerialization(this);
        /// 
        ///             pMgr.PersistenceMode = FileMode.Create;
        ///             ser1.Serialize(m_SomeObject, PersistenceManagerType.File);
        ///         }
        ///     } 
        /// </code>
        /// </example>

        FileMode PersistenceMode { get; set; }

        /// <summary>
        /// Returns true if this persistence manager can write/serialize to somewhere meaningful.
        /// </summary>
        /// <remarks>
        /// If this instance of the persistence manager is not properly set up (for example, pointing to a station uri path), 
        /// it should return false, so that the serializer will not attempt to write to an invalid location. Thus, await errors/exceptions.
        ///</remarks>
        /// <example>
        ///  The following sample should give you an idea of how to use CanPersist.
        ///  <code>
        /// 	using System;
        /// 	using WelveTra;
        /// 	using System.Xml.Serialization;
        /// 	using System.Text;
        /// 	using System.Web;
        /// 	namespace Lib.Persistence.Test.TestApp
        /// 	{
        /// 		/// <summary>
        /// 		/// Summary description for SerializationTest.
        /// 		/// </summary>
        /// 		public class  XmlSerializerTest
        /// 		{
        ///  			public XmlSerializerTest()
        ///  			{
        /// 				IPersistenceManager mgr = new FilePersistenceManager();
        /// 
        /// 				if(mgr.CanPersist())
        /// 				{}
        /// 				else{
        /// 					
        /// 				}
        /// 		
        ///  			}
        /// 		}
        /// 	}
        /// </code>
        /// </example>
        /// 
        bool CanPersist();

        /// <summary>
        /// Returns true if this persistence manager can read/deserialize from its store.
        /// </summary>
        bool CanRetrieve();

        /// <summary>
        /// Initializes an object as required by specific implementations.
        /// </summary>
        FileStream InitializeStore(bool isForRead, FileMode mode);

        /// <summary>
        /// The payload is handed over as one in-memory stream, so its whole size is buffered before
        /// anything reaches the store. Callers are expected to check CanPersist first, and the bool
        /// tells them whether the write went through instead of leaving them to catch an exception.
        /// </summary>
        bool Persist(MemoryStream contents);
        /// <summary>
        /// Because of ref, the implementation may assign a different stream to the caller's
        /// variable instead of only filling the one passed in. Callers should read from the
        /// variable after the call, not from a copy they kept before it. Any earlier reference may
        /// no longer point at the retrieved contents.
        /// </summary>
        void Retrieve(ref MemoryStream contentStream);

        /// <summary>
        /// Represents an uri which is persistence-store specific.
        /// </summary>
        string StoreUri { get; set; }

        /// <summary>
        /// Represents the encoding of the stored contents.
        /// </summary>
        Encoding ContentEncoding { get; set; }

        /// <summary>
        /// Returns complete path to file name if it is file serialization.
        /// </summary>
        string FullPath { get; }

        /// <summary>
        /// This function is used to refresh the store, in case the persistence mode changes!
        /// </summary>
        /// <returns>True if refresh succeeded, false otherwise.</returns>
        bool RefreshStore();
    }
}
