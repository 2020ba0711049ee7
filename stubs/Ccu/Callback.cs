// Stands in for the Homematic CCU (a device) on loopback only: one registered callback url with its
// own ordered queue of outgoing XML-RPC calls (events, listDevices, newDevices, deleteDevices).
using System.Text;
using System.Threading.Channels;

namespace Ccu
{
    public sealed class Callback
    {
        private sealed class Outgoing
        {
            public string Method;
            public List<object> Args;
            public Action<object> OnReply;
        }

        private readonly Channel<Outgoing> queue = Channel.CreateUnbounded<Outgoing>(new UnboundedChannelOptions { SingleReader = true });
        private readonly HttpClient http;
        private readonly Action<string> log;
        private readonly CancellationToken stop;

        public string Url { get; }
        public string Id { get; }
        public string Interface { get; }

        public Callback(string url, string id, string iface, HttpClient http, Action<string> log, CancellationToken stop)
        {
            Url = url;
            Id = id;
            Interface = iface;
            this.http = http;
            this.log = log;
            this.stop = stop;
            Task.Run(Pump);
        }

        // Queues one call; never blocks. onReply gets the parsed answer (null when none came).
        public void Post(string method, List<object> args, Action<object> onReply = null)
        {
            queue.Writer.TryWrite(new Outgoing { Method = method, Args = args, OnReply = onReply });
        }

        // An event, or one system.multicall of events when a write stored several values.
        public void PostEvents(List<(string Address, string Key, object Value)> stored)
        {
            if (stored.Count == 1)
            {
                Post("event", new List<object> { Id, stored[0].Address, stored[0].Key, stored[0].Value });
                return;
            }
            List<object> calls = stored.Select(s => (object)new Dictionary<string, object>
            {
                { "methodName", "event" }, { "params", new List<object> { Id, s.Address, s.Key, s.Value } }
            }).ToList();
            Post("system.multicall", new List<object> { calls });
        }

        public void Close()
        {
            queue.Writer.TryComplete();
        }

        private async Task Pump()
        {
            try
            {
                await foreach (Outgoing call in queue.Reader.ReadAllAsync(stop))
                {
                    object reply = null;
                    try
                    {
                        string body = XmlRpc.Call(call.Method, call.Args);
                        using (StringContent content = new StringContent(body, Encoding.UTF8, "text/xml"))
                        using (HttpResponseMessage response = await http.PostAsync(Url, content, stop))
                        {
                            string text = await response.Content.ReadAsStringAsync(stop);
                            if (!response.IsSuccessStatusCode)
                            {
                                log($"callback {Url} {call.Method}: HTTP {(int)response.StatusCode}");
                            }
                            else
                            {
                                reply = XmlRpc.ParseResponse(text);
                                log($"callback {Url} {call.Method}({string.Join(", ", call.Args.Select(XmlRpc.Show))}) -> {XmlRpc.Show(reply)}");
                            }
                        }
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        log($"callback {Url} {call.Method}: not answering ({ex.GetBaseException().Message})");
                    }
                    try
                    {
                        call.OnReply?.Invoke(reply);
                    }
                    catch (Exception ex)
                    {
                        log($"callback {Url} {call.Method}: {ex.Message}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
