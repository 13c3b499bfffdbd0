using DorvaVia.Client.Services;
using Xunit;

namespace DorvaVia.Tests.Services;

public class PasswordGeneratorTests
{
    [Fact]
    public void GeneratedPasswordsAreEasyToReadOut()
    {
        var passwords = Enumerable.Range(0, 200).Select(_ => PasswordGenerator.Generate()).ToList();

        Assert.All(passwords, p =>
        {
            Assert.Equal(10, p.Length);
            Assert.All(p, c => Assert.True(c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '2' and <= '9' && "lIoO".IndexOf(c) < 0, p));
            Assert.True(p.Any(char.IsLower) && p.Any(char.IsUpper) && p.Any(char.IsDigit), p);
        });
        Assert.True(passwords.Distinct().Count() > 195);
    }
}
