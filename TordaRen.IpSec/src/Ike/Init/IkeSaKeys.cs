/*
 * Holds a private copy of the prf+ output and exposes the seven IKE SA keys as spans at fixed
 * offsets: SK_d, SK_ai and SK_ar are 32 bytes each, then SK_ei and SK_er are encKeyBytes each,
 * then SK_pi and SK_pr are 32 bytes each.
 */
namespace TordaRen.IpSec.Ike.Init;

public sealed class IkeSaKeys
{
    private readonly byte[] _keymat;
    private readonly int _encKeyBytes;
    private readonly int _skAiOffset;
    private readonly int _skArOffset;
    private readonly int _skEiOffset;
    private readonly int _skErOffset;
    private readonly int _skPiOffset;
    private readonly int _skPrOffset;

    public ReadOnlySpan<byte> SK_d  => _keymat.AsSpan(0, 32);
    public ReadOnlySpan<byte> SK_ai => _keymat.AsSpan(_skAiOffset, 32);
    public ReadOnlySpan<byte> SK_ar => _keymat.AsSpan(_skArOffset, 32);
    public ReadOnlySpan<byte> SK_ei => _keymat.AsSpan(_skEiOffset, _encKeyBytes);
    public ReadOnlySpan<byte> SK_er => _keymat.AsSpan(_skErOffset, _encKeyBytes);
    public ReadOnlySpan<byte> SK_pi => _keymat.AsSpan(_skPiOffset, 32);
    public ReadOnlySpan<byte> SK_pr => _keymat.AsSpan(_skPrOffset, 32);

    /// <summary>
    /// With encKeyBytes 16 the offsets are 32, 64, 96, 112, 128 and 160, so keymat needs at least
    /// 192 bytes. The length is not checked here.
    /// </summary>
    public IkeSaKeys(byte[] keymat, int encKeyBytes = 16)
    {
        // Copied, so later changes to the caller's array do not alter the stored keys.
        _keymat = keymat.ToArray();
        _encKeyBytes = encKeyBytes;
        _skAiOffset = 32;
        _skArOffset = _skAiOffset + 32;
        _skEiOffset = _skArOffset + 32;
        _skErOffset = _skEiOffset + encKeyBytes;
        _skPiOffset = _skErOffset + encKeyBytes;
        _skPrOffset = _skPiOffset + 32;
    }
}
