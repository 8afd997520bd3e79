/*
 * Checks the client's helpers by round trips: SerializationHelper across binary, plain-text and
 * XML modes, DiskHelper's scheduler value in the Data folder, and PersistenceFileManager's create,
 * append, read and delete cycle. Each test removes the files it writes in a finally block.
 */
using System.Text;
using WelveTra;
using Xunit;

public class ClientTests
{
    static readonly Encoding Utf8 = Encoding.UTF8;

    [Fact]
    public void SerializationHelper_round_trips_the_kinds_the_client_uses()
    {
        // The settings file is a StringBuilder written by the binary formatter.
        var settings = new StringBuilder("LCK@==abc\r\nACT@==1\r\n");
        // Binary mode must bring back a StringBuilder whose text matches, CR LF line ends
        // included, so the test compares the strings.
        var binary = SerializationHelper.DeSerialize(SerializationHelper.Serialize(settings, SerializationType.Binary, Utf8), SerializationType.Binary, Utf8, typeof(StringBuilder));
        Assert.Equal(settings.ToString(), binary.ToString());

        // The non-ASCII text checks that the given Encoding is used in both directions.
        var text = SerializationHelper.DeSerialize(SerializationHelper.Serialize("Grüße", SerializationType.PlainText, Utf8), SerializationType.PlainText, Utf8, typeof(string));
        Assert.Equal("Grüße", text);

        var list = new List<string> { "a", "b" };
        var xml = SerializationHelper.DeSerialize(SerializationHelper.Serialize(list, SerializationType.XML, Utf8), SerializationType.XML, Utf8, typeof(List<string>));
        Assert.Equal(list, xml);
    }

    [Fact]
    public void SerializationHelper_writes_nothing_for_what_it_cannot_serialize()
    {
        Assert.Equal(0, SerializationHelper.Serialize(null, SerializationType.Binary, Utf8).Length);
        // Plain text takes only strings and string builders.
        Assert.Equal(0, SerializationHelper.Serialize(42, SerializationType.PlainText, Utf8).Length);
        // An empty stream deserializes to null rather than throwing.
        Assert.Null(SerializationHelper.DeSerialize(new MemoryStream(), SerializationType.Binary, Utf8, typeof(StringBuilder)));
        // A value the XML serializer fails on is an error, not a half-written stream.
        Assert.Throws<InvalidOperationException>(() => SerializationHelper.Serialize(new Unreadable(), SerializationType.XML, Utf8));
    }

    /// <summary>
    /// The getter throws during XML serialization, and XmlSerializer reports that as
    /// InvalidOperationException.
    /// </summary>
    public class Unreadable
    {
        public string Name { get => throw new InvalidOperationException(); set { } }
    }

    [Fact]
    public void DiskHelper_reads_back_the_scheduler_value_it_saved()
    {
        // The Data folder is there already, as after the client's first start.
        string data = Directory.GetCurrentDirectory() + "\\Data";
        Directory.CreateDirectory(data);
        // The path is taken before saving so that the finally can delete it even if the save or
        // the read fails.
        string file = DiskHelper.GetScheduleFilePath("03");
        try
        {
            DiskHelper.SaveSchedulerData(2, 24);
            string value = null;
            Assert.True(DiskHelper.GetSchedulerData(ref value, file));
            Assert.Equal("24", value);
        }
        finally
        {
            File.Delete(file);
            // Directory.Delete without recursion fails if anything else is left in Data, so a
            // stray file written there fails the test.
            Directory.Delete(data);
        }
    }

    [Fact]
    public void PersistenceFileManager_persists_retrieves_and_refreshes_a_store_at_a_full_path()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dat");
        var manager = new PersistenceFileManager(new object(), false) { StoreUri = path, PersistenceMode = FileMode.Create };
        try
        {
            manager.Persist(new MemoryStream(Utf8.GetBytes("one")));
            // Append adds to the file, so "one" and then "two" read back as "onetwo".
            manager.PersistenceMode = FileMode.Append;
            manager.Persist(new MemoryStream(Utf8.GetBytes("two")));
            var read = new MemoryStream();
            manager.Retrieve(ref read);
            Assert.Equal("onetwo", Utf8.GetString(read.ToArray()));

            // Empty content writes nothing and leaves the store as it is.
            manager.PersistenceMode = FileMode.Create;
            manager.Persist(new MemoryStream());
            Assert.Equal("onetwo", File.ReadAllText(path));

            // RefreshStore deletes the store file and reports success.
            Assert.True(manager.RefreshStore());
            Assert.False(File.Exists(path));

            // A missing file reads as nothing, into a stream the caller always gets.
            MemoryStream missing = null;
            manager.Retrieve(ref missing);
            Assert.Equal(0, missing.Length);
            // RefreshStore still reports true when there is no file left to delete.
            Assert.True(manager.RefreshStore());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
