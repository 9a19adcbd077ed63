/*
 * Holds one machine's name, address, protocol and online flag; FanucScanner creates one per
 * confirmed CNC.
 */
namespace TracerWPF.Models;

public class MachineInfo
{
    public string Name { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string Protocol { get; set; } = "";
    public string? EndpointUrl { get; set; }
    public bool IsOnline { get; set; } = true;
}
