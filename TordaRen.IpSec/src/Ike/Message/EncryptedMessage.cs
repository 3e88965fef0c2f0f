/*
 * Pairs a message's bytes with the message ID used when fragmenting it.
 */
namespace TordaRen.IpSec.Ike.Message;

public readonly record struct EncryptedMessage(byte[] Data, uint Id);
