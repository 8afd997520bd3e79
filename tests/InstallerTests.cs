using System.Reflection;
using Xunit;

public class InstallerTests
{
    // Main is called as the assembly's entry point, so its int is read whole: a process's exit
    // code is cut to 8 bits on Linux.
    static int Run(params string[] args) =>
        (int)Assembly.Load("part").EntryPoint.Invoke(null, new object[] { args });

    [Fact]
    public void Install_of_an_existing_exe_goes_on_to_sc_exe()
    {
        string exe = Path.GetTempFileName();
        try
        {
            // The exe is found, so the installer goes on to sc.exe, which this machine lacks:
            // starting it fails and the installer answers 9998, not 9997.
            Assert.Equal(9998, Run("install", "TelteRiaTestService", exe));
        }
        finally
        {
            File.Delete(exe);
        }
    }

    [Theory]
    [InlineData(9998, "install")]
    [InlineData(9998, "repair", "TelteRiaTestService")]
    [InlineData(9998, "install", "Telte\"Ria", "service.exe")]
    [InlineData(9997, "install", "TelteRiaTestService", "/no/such/service.exe")]
    [InlineData(9997, " INSTALL", "TelteRiaTestService")]
    public void Arguments_are_checked_before_any_service_call(int expected, params string[] args)
    {
        Assert.Equal(expected, Run(args));
    }

    [Fact]
    public void Uninstall_of_a_missing_service_succeeds_and_can_be_repeated()
    {
        Assert.Equal(0, Run("uninstall", "TelteRiaNoSuchService"));
        Assert.Equal(0, Run("uninstall", "TelteRiaNoSuchService", "/no/such/service.exe"));
    }
}
