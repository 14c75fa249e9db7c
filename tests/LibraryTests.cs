/*
 * Checks that a skin's SkinInfo1 gives its display name and resource prefix. Also checks that
 * CryptaServer sets both TmpKey and PseudoKey to the MD5 of the key text's UTF-8 bytes.
 */
using System.Text;
using Devart.Data.MySql;
using DevExpress.UserSkins;
using Xunit;

public class LibraryTests
{
    [Fact]
    public void SkinInfoGivesDisplayNameAndResourcePrefix()
    {
        Assert.Equal(new[] { "FentaNix", "fentanix." }, new FentaNix().SkinInfo1);
    }

    [Fact]
    public void CryptaServerKeysAreTheMD5OfTheKeyText()
    {
        var server = new CryptaServer("clé secrète");
        byte[] digest = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes("clé secrète"));
        Assert.Equal(digest, server.TmpKey);
        Assert.Equal(digest, server.PseudoKey);
    }
}
