/*
 * The numbers match FWP_DATA_TYPE, so FilterEngine casts them directly.
 */
namespace TordaRen.Service.NetworkFiltering.Models;

enum DataType
{
    Uint8 = 1,
    Uint16 = 2,
    Uint32 = 3,
    Uint64 = 4,

    ByteBlob = 12,

    Ipv4AddressAndMask = 256,
}
