/*
 * Turns a list of USB devices into the sorted names of detectors whose four interface channels are
 * all present at consecutive locations. Each description loses the "LINPix " prefix and the " A"
 * to " D" suffixes, and the results are deduplicated and sorted. A name is kept only when exactly
 * four devices strip to it and their LocIds rise by one in description order.
 */
using System.Collections.Generic;
using System.Linq;
using Photonscore.FTDI;

namespace LINPixCtrlMulti.Models;

public class LINPixHelper
{
    public static List<string> LINPixesFromDevices(List<FtDeviceInfo> devs)
    {
        // Because this is false, the condition below always holds, and every device is stripped
        // and listed, not only LINPix ones.
        const bool usedOnly = false;
        
        var devList = new List<string>(devs.Count / 4 + 1);
        for (var i = 0; i < devs.Count; i++)
        {
            var cmp = devs[i].Description;
            if (cmp.Contains("LINPix ") || !usedOnly)
            {
                devList.Add(StripName(cmp));
            }
        }
        devList = devList.Distinct().ToList();
        devList = devList.OrderBy(q => q).ToList();
        var devListValid = new List<string>(devList.Count);
        for (var i = 0; i < devList.Count; i++)
        {
            var validAll = false;
            var consecutiveLocIds = false;
            var channels = devs.Where(dev => StripName(dev.Description) == devList[i]).ToList();
            if (channels.Count != 4)
                continue;
            validAll = true;

            var ordered = channels.OrderBy(dev => dev.Description).ToList();
            // LocIds 17, 18, 19, 20 pass, while 17, 18, 20, 21 fail at the B to C step.
            var stepAB = ordered[1].LocId - ordered[0].LocId;
            var stepBC = ordered[2].LocId - ordered[1].LocId;
            var stepCD = ordered[3].LocId - ordered[2].LocId;
            if (stepAB == 1 && stepBC == 1 && stepCD == 1)
            {
                consecutiveLocIds = true;
            }

            if (validAll & consecutiveLocIds)
            {
                devListValid.Add(devList[i]);
            }
        }
        return devListValid;
    }

    /// <summary>
    /// Drops the "LINPix " prefix and the " A" to " D" channel suffixes from a device description.
    /// </summary>
    private static string StripName(string cmp)
    {
        cmp = cmp.Replace("LINPix ", "");
        cmp = cmp.Replace(" A", "");
        cmp = cmp.Replace(" B", "");
        cmp = cmp.Replace(" C", "");
        cmp = cmp.Replace(" D", "");
        return cmp;
    }
}
