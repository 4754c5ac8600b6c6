using BeldeDor.Data.Terminal.Security;
using Xunit;

namespace BeldeDor.Tests.Data;

public class PasswordHasherTests
{
    static readonly string Stored = PasswordHasher.Hash("s3cret");

    [Theory]
    [InlineData("s3cret", true)]
    [InlineData("S3cret", false)]
    [InlineData("", false)]
    public void Verify_accepts_only_the_hashed_password(string password, bool ok)
    {
        Assert.True(PasswordHasher.IsBCrypt(Stored));
        Assert.Equal(ok, PasswordHasher.Verify(password, Stored));
    }

    // The code names no older hash format, so a stored value that is not BCrypt never verifies.
    [Theory]
    [InlineData("s3cret")]
    [InlineData("5e884898da28047151d0e56f8dc6292773603d0d6aabbdd62a11ef721d1542d8")]
    [InlineData("")]
    public void Non_bcrypt_stored_values_are_not_bcrypt_and_never_verify(string stored)
    {
        Assert.False(PasswordHasher.IsBCrypt(stored));
        Assert.False(PasswordHasher.Verify("s3cret", stored));
    }
}
