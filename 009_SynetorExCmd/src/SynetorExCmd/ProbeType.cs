/*
 * Probe kinds Main selects by switch: -hs, -he, -hh and -dns, in member order.
 */
namespace SynetorExCmd
{
    enum ProbeType
    {
        ProbeTypeHttpSystem,
        ProbeTypeHttpSynetor,
        ProbeTypeHttpNExt,
        ProbeTypeDns
    }
}
