/*
 * Pairs the integer result of one request with its reply text.
 */
namespace SynetorIpcLib
{
    public class SynetorResult
    {
        public int res;
        public string msg;
        public SynetorResult(int _res, string _msg)
        {
            this.res = _res;
            this.msg = _msg;
        }
    }
}
