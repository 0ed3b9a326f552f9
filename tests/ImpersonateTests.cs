using System.Security.Principal;
using Xunit;
using MainLibrary;

public class ImpersonateTests
{
    [Fact]
    public void ImpersonateValidUserRunsAsTheAccountUntilUndone()
    {
        string self = WindowsIdentity.GetCurrent().Name;
        Assert.Equal(4, Impersonate.impersonateValidUser("nobody", "", "x"));
        try
        {
            Assert.Equal("nobody", WindowsIdentity.GetCurrent().Name);
        }
        finally
        {
            Impersonate.impersonationContext.Undo();
        }
        Assert.Equal(self, WindowsIdentity.GetCurrent().Name);
    }

    [Fact]
    public void ImpersonateValidUserFailsLogonForAnUnknownAccount()
    {
        Assert.Equal(1, Impersonate.impersonateValidUser("no-such-account", "", "x"));
    }
}
