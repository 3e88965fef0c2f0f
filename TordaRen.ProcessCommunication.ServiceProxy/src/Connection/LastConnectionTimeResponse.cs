/*
 * Reply to LastConnectionTimeRequest; the nullable time lets a reply carry no value.
 */
using System;
namespace TordaRen.ProcessCommunication.ServiceProxy.Connection;

public class LastConnectionTimeResponse
{
    public DateTime? LastConnectionTime { get; set; }
}
