/*
 * Checks Ed25519.Verify against RFC 8032 section 7.1 vectors. Valid signatures must pass, while a
 * changed message, an S raised by q, or a key or signature of the wrong length must each give
 * false.
 */
using System.Numerics;

public class Ed25519Tests {
    // RFC 8032 section 7.1, test 2.
    static readonly byte[] Pub = Convert.FromHexString("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
    static readonly byte[] Msg = { 0x72 };
    internal static readonly byte[] Sig = Convert.FromHexString("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");

    [Fact]
    public void AcceptsRfcVectorsAndRefusesAnAlteredMessage() {
        Assert.True(Ed25519.Verify(Pub, Msg, Sig));
        // Test 1 (empty message): unlike test 2, decoding its points takes the sqrt(-1) correction.
        Assert.True(Ed25519.Verify(Convert.FromHexString("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a"), Array.Empty<byte>(),
            Convert.FromHexString("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b")));
        // One changed message byte is enough to make the otherwise valid signature fail.
        Assert.False(Ed25519.Verify(Pub, new byte[] { 0x73 }, Sig));
    }

    [Fact]
    public void RefusesSPlusQ() {
        var q = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        // S is the last 32 bytes, read as an unsigned little-endian number. Adding q leaves it
        // equal modulo q but no longer below q, so Verify must refuse it.
        var s = new BigInteger(Sig[32..], isUnsigned: true) + q;
        var sig = Sig[..32].Concat(s.ToByteArray(isUnsigned: true).Concat(new byte[32]).Take(32)).ToArray();
        Assert.False(Ed25519.Verify(Pub, Msg, sig));
    }

    [Fact]
    public void WrongLengthsGiveFalse() {
        Assert.False(Ed25519.Verify(Pub[..31], Msg, Sig));
        Assert.False(Ed25519.Verify(Pub, Msg, Sig[..63]));
    }
}
