// Part of the proxy engine stand-in (see ProxyServer.cs): the map of requests that have not been
// answered well yet, which the controller's failed-URL scan reads.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Titanium.Web.Proxy
{
    public class RequestMap
    {
        public enum result { OK, SERVICE_NOT_RUNNING }

        public class RequestData
        {
            public string m_requestId;
            /// <summary>Unix seconds when the request was added.</summary>
            public long m_ts;
            /// <summary>The request's domain.</summary>
            public string m_url;
            public int m_remotePort;
            public bool m_inTunnel;
        }

        readonly Action<string> log;
        readonly Dictionary<int, RequestData> map = new Dictionary<int, RequestData>();
        int threshold = 10;

        public RequestMap(Action<string> log = null)
        {
            this.log = log;
        }

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public void addId(int id, string domain, string requestId)
        {
            lock (map)
                map[id] = new RequestData { m_requestId = requestId, m_ts = Now, m_url = domain, m_remotePort = map.TryGetValue(id, out var was) ? was.m_remotePort : 0 };
            log?.Invoke($"RequestMap add [h:{id}] {domain} {requestId}");
        }

        public void RemoveId(int id)
        {
            lock (map)
                map.Remove(id);
        }

        public void setIdInTunnel(int id)
        {
            lock (map)
                if (map.TryGetValue(id, out var data))
                    data.m_inTunnel = true;
        }

        public bool GetData(int id, out RequestData data)
        {
            lock (map)
                return map.TryGetValue(id, out data);
        }

        /// <summary>Seconds after which an entry still in the map counts as failed.</summary>
        public void SetThreshold(int seconds) => threshold = seconds;

        /// <summary>
        /// Takes out the entries older than the threshold. SERVICE_NOT_RUNNING when one of them
        /// had gone into the tunnel, which then failed.
        /// </summary>
        public result scan(out List<RequestData> failed)
        {
            lock (map)
            {
                var old = map.Where(p => Now - p.Value.m_ts >= threshold).ToList();
                foreach (var p in old)
                    map.Remove(p.Key);
                failed = old.Select(p => p.Value).ToList();
            }
            foreach (var data in failed)
                log?.Invoke($"RequestMap failed {data.m_url} {data.m_requestId} in tunnel: {data.m_inTunnel}");
            return failed.Any(d => d.m_inTunnel) ? result.SERVICE_NOT_RUNNING : result.OK;
        }
    }
}
