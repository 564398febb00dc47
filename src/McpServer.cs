/*
 * Serves JSON-RPC tool calls for a VBA editor add-in on a loopback port. It uses HttpListener when
 * that starts, and otherwise a small HTTP parser over a raw TcpListener. Both transports route the
 * same way: a stream path registers the connection in sseClients, a message path runs the call and
 * writes the reply to every registered stream, and a direct path returns the reply in the HTTP
 * response. HandleJsonRpc parses each body; for tool calls, CallTool sorts the tool into VBE,
 * workbook or host kind, finds a target and runs the matching Execute method on a worker under a
 * timeout. Start must come before any traffic, and Stop cancels the shared token, closes every
 * stream and releases both listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace soldador
{
    public partial class McpServer
    {
        /// <summary>
        /// Created by Start when HttpListener is usable. It is null while stopped or while the TCP
        /// transport is in use, and ListenLoopAsync reads the field directly on every pass.
        /// </summary>
        private HttpListener httpListener;
        /// <summary>
        /// Set only by StartTcpListener. TcpAcceptLoopAsync keeps accepting while it is non-null,
        /// and Stop nulls it after stopping it.
        /// </summary>
        private TcpListener tcpListener;
        /// <summary>
        /// Fixed in the constructor, from either the argument or the config file. Every bind,
        /// probe, ACL prefix and error hint uses this same value.
        /// </summary>
        private readonly int serverPort;
        /// <summary>
        /// Keeps Start and StartTcpListener from starting twice, and keeps both accept loops and
        /// the TCP stream loops alive. It turns true only after a listener has started, and false
        /// only at the end of Stop.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// One source per start, shared by the accept loop and every request task it spawns. Stop
        /// cancels it so that waiting stream loops end.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Open event-stream subscribers from either transport. Every read or write goes through
        /// clientsLock, and removing an entry is what tells its poll loop to finish.
        /// </summary>
        private List<ClientSubscriber> sseClients = new List<ClientSubscriber>();
        private readonly object clientsLock = new object();
        /// <summary>
        /// Editor object handed to the constructor. When it is null, the Vbe property falls back to
        /// SessionState.Vbe on every read.
        /// </summary>
        private object vbeApplication;
        /// <summary>
        /// Null after any successful start. Otherwise it holds the text built by the failing branch
        /// of Start.
        /// </summary>
        private string lastStartError;
        /// <summary>
        /// Last handle read successfully. ResolveVbeHwnd returns it when the live read keeps
        /// failing, so it can be out of date. It stays 0 until the first success.
        /// </summary>
        private int lastVbeHwnd;

        /// <summary>
        /// 是否已启动
        /// </summary>
        public bool IsRunning => isRunning;

        /// <summary>
        /// 服务端口
        /// </summary>
        public int Port => serverPort;

        /// <summary>
        /// 最近一次启动失败原因（成功时为 null）
        /// </summary>
        public string LastStartError => lastStartError;

        /// <summary>
        /// Single writer for LastStartError. Each successful start path writes null here.
        /// </summary>
        private void SetLastStartError(string errMsg)
        {
            lastStartError = errMsg;
        }

        /// <summary>
        /// A positive port argument wins. Zero or a negative value reads the port from
        /// ConfigLoader; for example, McpServer(vbe, 8765) listens on 8765 whatever the config
        /// says. The editor object may be null.
        /// </summary>
        public McpServer(object vbe, int port = 0)
        {
            vbeApplication = vbe;

            // 端口设置优先级：启动参数 > 插件配置文件
            if (port > 0)
            {
                // 使用启动参数中指定的端口
                serverPort = port;
            }
            else
            {
                // 使用插件配置文件中的端口设置
                ServerConfig config = ConfigLoader.Load();
                serverPort = config.GetMcpPort();
            }
        }

        /// <summary>
        /// Re-evaluated on every access, so a null constructor argument follows whatever
        /// SessionState.Vbe currently holds. It is typed dynamic so that MainWindow.Handle binds at
        /// run time.
        /// </summary>
        private dynamic Vbe
        {
            get { return vbeApplication ?? SessionState.Vbe; }
        }

        /// <summary>
        /// Reads the editor main window handle with up to three attempts. Only a COMException with
        /// HRESULT 0x8001010A is retried, after 100 ms and then after 200 ms; any other exception
        /// stops at once. Both failure paths return lastVbeHwnd, so callers get the last good
        /// handle or 0. A null Vbe also gives 0.
        /// </summary>
        private int ResolveVbeHwnd()
        {
            if (Vbe == null) return 0;
            const int MaxAttempts = 3;
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                try
                {
                    dynamic vbe = Vbe;
                    int handle = vbe.MainWindow.Handle;
                    lastVbeHwnd = handle;
                    return handle;
                }
                catch (System.Runtime.InteropServices.COMException comEx) when (comEx.HResult == unchecked((int)0x8001010A))
                {
                    // No sleep follows the third attempt, because the loop ends there and the
                    // cached handle is returned anyway.
                    if (attempt < MaxAttempts - 1)
                    {
                        System.Threading.Thread.Sleep(100 * (attempt + 1));
                    }
                }
                catch
                {
                    break;
                }
            }
            return lastVbeHwnd;
        }

        /// <summary>
        /// VBE主窗口句柄（0 表示无效）
        /// </summary>
        public int VbeHwnd => ResolveVbeHwnd();

        /// <summary>
        /// VBE主窗口当前是否为前台窗口
        /// </summary>
        public bool IsVbeForeground
        {
            // Compares the resolved handle with the current foreground window. A zero handle
            // counts as not in front, without calling GetForegroundWindow.
            get
            {
                int hwnd = ResolveVbeHwnd();
                if (hwnd == 0) return false;
                IntPtr foreground = GetForegroundWindow();
                return foreground == new IntPtr(hwnd);
            }
        }

        /// <summary>
        /// Win32 call that returns the handle of the window the user is currently working in, or
        /// zero when there is none.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// 返回VBE窗口状态描述
        /// </summary>
        public string GetVbeWindowStatus()
        {
            // Three outcomes. No editor object gives the Excel-mode text. A zero handle, or one
            // that is not the foreground window, gives the not-in-front text. A handle equal to
            // the foreground window gives the pinned text.
            if (Vbe == null)
                return "Excel 模式下无 VBE 主窗口";

            int hwnd = ResolveVbeHwnd();
            if (hwnd == 0) return "非前台";
            IntPtr foreground = GetForegroundWindow();
            if (foreground == new IntPtr(hwnd))
                return "已置顶(前台)";
            return "非前台";
        }

        /// <summary>
        /// 获取当前VBE连接的项目文件路径
        /// </summary>
        public string GetConnectedProjectPath()
        {
            // Blank or whitespace paths and any exception from SessionState both come back as
            // null, so callers only need to test for null or whitespace.
            try
            {
                string path = SessionState.GetDocumentPath();
                if (!string.IsNullOrWhiteSpace(path))
                    return path;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// 通过宿主对象查找项目文件路径
        /// </summary>
        private static string FindProjectPath(ComObjectCache.WindowInfo info)
        {
            // Reads one string member from the window's Source object by late binding and
            // normalizes it. A null info, a null Source, a blank value or any failure yields null.
            try
            {
                if (info?.Source == null)
                    return null;
                string path = GetDynamicMember(info.Source, StringDecoder.zc(720600310));
                if (string.IsNullOrWhiteSpace(path))
                    return null;
                return PathResolver.NormalizePath(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 通过宿主上下文查找项目文件路径
        /// </summary>
        private static string FindProjectPath(CallSiteHost.HostContext context)
        {
            // Same lookup as the WindowInfo overload, but against the host context's Secondary
            // object. The host macro path uses it when no connected project path is known.
            try
            {
                if (context?.Secondary == null)
                    return null;
                string path = GetDynamicMember(context.Secondary, StringDecoder.zc(720600310));
                if (string.IsNullOrWhiteSpace(path))
                    return null;
                return PathResolver.NormalizePath(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 启动MCP服务器
        /// </summary>
        public void Start()
        {
            // Does nothing when already running. The listener must start before isRunning turns
            // true, and the token source must exist before the loop task reads it. Errors never
            // escape: they end up in LastStartError and the log, and isRunning stays false unless
            // some listener started.
            if (isRunning) return;
            
            try
            {
                // 检查系统是否支持HttpListener
                if (!HttpListener.IsSupported)
                {
                    // When HttpListener is not supported, the raw TCP server takes over and no
                    // HTTP listener is created.
                    Logger.Info("系统不支持 HttpListener，改用 TCP 兜底...");
                    StartTcpListener();
                    return;
                }
                
                httpListener = new HttpListener();
                httpListener.Prefixes.Add($"http://127.0.0.1:{serverPort}/");
                httpListener.Start();
                isRunning = true;
                SetLastStartError(null);
                cancellation = new CancellationTokenSource();
                
                // 启动服务器处理线程
                Task.Run(() => ListenLoopAsync(cancellation.Token));
            }
            catch (PlatformNotSupportedException pnse)
            {
                // HttpListener 被禁用 → 直接走 TCP，不重试
                try { httpListener?.Close(); } catch { }
                // No HttpListener retry on this path. The only error it records is one where the
                // TCP fallback also fails.
                httpListener = null;
                Logger.Info("HttpListener 不可用: " + pnse.Message);
                try
                {
                    StartTcpListener();
                }
                catch (Exception tcpEx)
                {
                    SetLastStartError(DescribePlatformError(pnse) + $"\n TCP 兜底也失败：{tcpEx}");
                    Logger.Info($"TCP 兜底也启动失败：{tcpEx}");
                }
            }
            catch (HttpListenerException hle)
            {
                try { httpListener?.Close(); } catch { }
                httpListener = null;
                
                // 自动处理权限问题：非管理员 → 尝试动态提权注册 URL ACL（弹 UAC 一次）
                if (hle.ErrorCode == 5 || hle.NativeErrorCode == 5)
                {
                    // Error 5 is treated as a missing URL reservation for a non-admin user.
                    // RegisterUrlAcl prompts for elevation once, and only if it reports success is
                    // the listener rebuilt and started one more time.
                    if (RegisterUrlAcl())
                    {
                        // ACL 已注入，重试
                        try
                        {
                            // A fresh HttpListener is needed because the failed one was closed
                            // above. If this second start fails too, control falls through to the
                            // hint and error text below.
                            httpListener = new HttpListener();
                            httpListener.Prefixes.Add($"http://127.0.0.1:{serverPort}/");
                            httpListener.Start();
                            isRunning = true;
                            SetLastStartError(null);
                            cancellation = new CancellationTokenSource();
                            Task.Run(() => ListenLoopAsync(cancellation.Token));
                            return;
                        }
                        catch (Exception)
                        {
                            try { httpListener?.Close(); } catch { }
                            httpListener = null;
                        }
                    }
                }
                
                // 错误处理
                string userHint = DescribeListenerError(hle);
                // The stored text combines the friendly hint from DescribeListenerError, the raw
                // message and both error codes, separated by a slash.
                SetLastStartError($"启动HTTP监听器失败: {userHint} (原始错误: {hle.Message}) [{hle.ErrorCode}/{hle.NativeErrorCode}]");
                Logger.Info($"启动服务失败: {LastStartError}");
            }
            catch (Exception ex)
            {
                try { httpListener?.Close(); } catch { }
                httpListener = null;
                // Any other failure records the exception type, message and stack trace. The
                // listener is released and isRunning is not touched.
                SetLastStartError($"{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                Logger.Info($"启动服务失败: {LastStartError}");
            }
        }

        /// <summary>
        /// 尝试通过 UAC 提权执行 netsh http add urlacl，注入 URL ACL 规则。
        /// </summary>
        private bool RegisterUrlAcl()
        {
            // Runs netsh elevated through the shell's runas verb, which requires UseShellExecute,
            // to add a URL reservation for the current Windows account on the prefix Start uses.
            // It waits up to 15 s; reading ExitCode of a process that has not exited throws, and
            // that lands in the general catch, so a prompt left unanswered also counts as failure.
            // Only exit code 0 returns true.
            try
            {
                string prefix = $"http://127.0.0.1:{serverPort}/";
                string user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                // 只加 localhost 是为了最小权限
                string args = $"http add urlacl url=\"{prefix}\" user=\"{user}\" listen=yes";

                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = args,
                    Verb = "runas",          // 触发 UAC 弹窗
                    UseShellExecute = true,  // runas 必须用 shell execute
                    CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };
                var proc = System.Diagnostics.Process.Start(psi);
                if (proc == null) return false;

                proc.WaitForExit(15000);
                return proc.ExitCode == 0;   // netsh 0=成功
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false; // 用户拒绝 UAC
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the user hint in three steps. Error 5 yields manual netsh instructions. Otherwise
        /// a throwaway TcpListener on the same loopback port probes whether something else holds
        /// it, and failure to bind yields the port-in-use hint. If the probe binds, the error is
        /// reported as an unsupported listening mode with its code.
        /// </summary>
        private string DescribeListenerError(HttpListenerException hle)
        {
            if (hle.ErrorCode == 5 || hle.NativeErrorCode == 5)
            {
                return $"端口 {serverPort} 的 URL ACL 未注册且当前无管理员权限——提权被拒绝或未响应。手动执行：netsh http add urlacl url=\"http://127.0.0.1:{serverPort}/\" user=\"%USERNAME%\"";
            }
            // 端口占用检测（另一 Excel MCP 或任何程序）
            try
            {
                var probe = new TcpListener(IPAddress.Loopback, serverPort);
                probe.Start();
                probe.Stop();
            }
            catch 
            {
                return $"端口 {serverPort} 可能已被占用（另一 Excel MCP 或同插件的其他实例）——请关闭旧实例或在 Host 帮助工具里换端口。";
            }
            return $"系统不支持该监听方式（ErrorCode={hle.ErrorCode})。";
        }

        /// <summary>
        /// Puts a fixed StringDecoder string in front of the platform exception message. Start uses
        /// it only when the TCP fallback has also failed.
        /// </summary>
        private static string DescribePlatformError(PlatformNotSupportedException pnse)
        {
            return StringDecoder.zc(720577102) + pnse.Message;
        }
        
        /// <summary>
        /// 停止MCP服务器
        /// </summary>
        public void Stop()
        {
            // Does nothing when not running. Cancelling first lets the stream loops and both
            // accept loops see the token before their listeners disappear. Each subscriber's
            // OnClose closes its response or socket, and clearing the list makes every later
            // IsSubscribed check false.
            if (!isRunning) return;
            
            cancellation?.Cancel();
            lock (clientsLock)
            {
                // 关闭所有SSE连接
                foreach (var client in sseClients)
                {
                    try
                    {
                        client.OnClose?.Invoke();
                    }
                    catch { }
                }
                sseClients.Clear();
            }
            
            try
            {
                // Stop then Close ends the HTTP listener. A pending GetContextAsync then fails;
                // ListenLoopAsync exits either on that exception or on the already cancelled
                // token.
                httpListener?.Stop();
                httpListener?.Close();
            }
            catch (Exception)
            {
            }
            httpListener = null;
            
            try
            {
                // Stopping the TcpListener makes a pending accept throw, and the accept loop
                // leaves because the token is already cancelled.
                tcpListener?.Stop();
            }
            catch (Exception)
            {
            }
            tcpListener = null;
            
            // isRunning turns false only after both listeners are released, so a later Start
            // builds new ones from scratch.
            isRunning = false;
        }
        
        /// <summary>
        /// 接受客户端连接的异步方法
        /// </summary>
        private async Task ListenLoopAsync(CancellationToken ct)
        {
            // Accepts one context at a time and hands each to its own task, so a long-lived event
            // stream or a slow tool call does not block the next request. HttpListenerException
            // ends the loop. Other errors are ignored, and the loop re-checks the token and
            // isRunning.
            while (!ct.IsCancellationRequested && isRunning)
            {
                try
                {
                    HttpListenerContext context = await httpListener.GetContextAsync();
                    _ = Task.Run(() => HandleContextAsync(context, ct), ct);
                }
                catch (HttpListenerException)
                {
                    break;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Per-request pipeline. A page from a non-loopback origin gets 403. Otherwise permissive
        /// CORS headers are added and a preflight OPTIONS gets 200. Then the lowercased path routes
        /// to the stream, broadcast or direct JSON-RPC handler, or to a 404. Any exception,
        /// including the cancellation that ends a stream, just closes the response.
        /// </summary>
        private async Task HandleContextAsync(HttpListenerContext context, CancellationToken ct)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                if (IsForeignOrigin(request.Headers["Origin"]))
                {
                    response.StatusCode = 403;
                    response.Close();
                    return;
                }

                // 设置响应头
                response.Headers.Add("Access-Control-Allow-Origin", "*");
                response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Mcp-Session-Id");
                
                // 处理OPTIONS请求
                if (request.HttpMethod == "OPTIONS")
                {
                    response.StatusCode = 200;
                    response.Close();
                    return;
                }
                
                // Lowercasing lets mixed-case request paths match, so the route strings compared
                // below are expected in lower case. The query string is not part of AbsolutePath.
                string path = request.Url.AbsolutePath.ToLower();
                if (path == StringDecoder.zc(720572624))
                {
                    await ServeSseAsync(context, ct);
                }
                else if (path == StringDecoder.zc(720573399))
                {
                    await ForwardMessageAsync(context);
                }
                else if (path == StringDecoder.zc(720573106))
                {
                    await HandleJsonRpcPostAsync(context);
                }
                else
                {
                    response.StatusCode = 404;
                    byte[] notFound = Encoding.UTF8.GetBytes("Not Found");
                    response.OutputStream.Write(notFound, 0, notFound.Length);
                    response.Close();
                }
            }
            catch (Exception)
            {
                try { response.Close(); } catch { }
            }
        }
        
        /// <summary>
        /// 处理SSE连接
        /// </summary>
        private async Task ServeSseAsync(HttpListenerContext context, CancellationToken ct)
        {
            // Marks the response as an event stream and registers the subscriber so broadcasts can
            // write to its OutputStream. It writes a blank line so the client sees the stream
            // open, then polls once a second. When Stop cancels, Task.Delay throws and the
            // caller's catch closes the response. A failed broadcast write removes the subscriber
            // and ends the loop on the next poll.
            var response = context.Response;
            response.ContentType = "text/event-stream";
            response.Headers.Add("Cache-Control", "no-cache");
            response.Headers.Add("Connection", "keep-alive");
            
            // OnClose lets Stop close this response from outside the request task.
            var subscriber = new ClientSubscriber { Output = response.OutputStream, OnClose = () => response.Close() };
            lock (clientsLock)
            {
                sseClients.Add(subscriber);
            }
            
            // 发送初始连接事件
            byte[] connData = Encoding.UTF8.GetBytes("\n\n");
            await response.OutputStream.WriteAsync(connData, 0, connData.Length, ct);
            
            while (!ct.IsCancellationRequested && IsSubscribed(subscriber))
            {
                // 保持连接直到取消，或广播发现客户端已断开
                await Task.Delay(1000, ct);
            }
            response.Close();
        }

        /// <summary>
        /// 处理POST消息，结果通过SSE广播给所有客户端
        /// </summary>
        private async Task ForwardMessageAsync(HttpListenerContext context)
        {
            // Accepts only POST; other methods get 405. The call's reply is not written to this
            // response. Instead it is framed with the two StringDecoder strings and written to
            // every registered stream, and this response gets 202 only after all writes are done.
            var request = context.Request;
            var response = context.Response;
            if (request.HttpMethod != "POST")
            {
                response.StatusCode = 405;
                response.Close();
                return;
            }

            string requestBody;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            string result = HandleJsonRpc(requestBody);
            string payload = StringDecoder.zc(720573241) + result + StringDecoder.zc(720573213);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
            lock (clientsLock)
            {
                // Iterating a copy lets failed subscribers be removed from the live list during
                // the loop. Because the writes happen inside the lock, broadcasts, subscriptions
                // and removals never overlap.
                foreach (var client in sseClients.ToArray())
                {
                    try { client.Output.Write(payloadBytes, 0, payloadBytes.Length); } catch { sseClients.Remove(client); }
                }
            }

            response.StatusCode = 202;
            response.Close();
        }
        
        /// <summary>
        /// 处理POST请求
        /// </summary>
        private async Task HandleJsonRpcPostAsync(HttpListenerContext context)
        {
            // Direct variant. The JSON-RPC handling is the same, but the reply goes back in this
            // response with an explicit length, so no event stream needs to be open. Non-POST
            // requests get 405; the content type is set before that check.
            var request = context.Request;
            var response = context.Response;
            response.ContentType = "application/json";
            
            if (request.HttpMethod != "POST")
            {
                response.StatusCode = 405;
                response.Close();
                return;
            }
            
            string requestBody;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                requestBody = await reader.ReadToEndAsync();
            }
            
            // 返回结果给主客户端
            byte[] resultBytes = Encoding.UTF8.GetBytes(HandleJsonRpc(requestBody));
            // The length is the UTF-8 byte count, not the character count; for example, each
            // Chinese character in an error message adds three bytes.
            response.ContentLength64 = resultBytes.Length;
            await response.OutputStream.WriteAsync(resultBytes, 0, resultBytes.Length);
            response.Close();
        }

        /// <summary>
        /// 解析 JSON-RPC 请求并分发
        /// </summary>
        private string HandleJsonRpc(string body)
        {
            // Parses the body as one JSON object and dispatches on its method string. The first
            // match goes to BuildInitializeResult, the second to BuildToolList and the third to
            // CallTool, each wrapped by BuildSuccess with the request's id. The fourth returns a
            // fixed StringDecoder string with no envelope. Unknown methods get -32601.
            try
            {
                // JObject.Parse throws on malformed JSON and on a top-level array, so both come
                // back from the catch as -32603 with a null id, because the id was never read.
                JObject request = JObject.Parse(body);
                string method = request[StringDecoder.zc(720570573)]?.ToString();
                JToken requestId = request["id"];
                // A params value that is missing, or is not an object, becomes null. CallTool
                // handles null by treating the arguments as empty.
                JObject parameters = request[StringDecoder.zc(720570587)] as JObject;
                JObject result;
                if (method == StringDecoder.zc(720570414))
                {
                    result = BuildInitializeResult(parameters);
                }
                else if (method == StringDecoder.zc(720570425))
                {
                    result = BuildToolList();
                }
                else if (method == StringDecoder.zc(720570376))
                {
                    result = CallTool(parameters);
                }
                else if (method == StringDecoder.zc(720570395))
                {
                    return StringDecoder.zc(720570491);
                }
                else
                {
                    // The error message appends the requested method name, which is null when the
                    // field is missing.
                    return BuildError(requestId, -32601, StringDecoder.zc(720570482) + method);
                }
                return BuildSuccess(requestId, result);
            }
            catch (Exception ex)
            {
                return BuildError(null, -32603, StringDecoder.zc(720570453) + ex.Message);
            }
        }

        /// <summary>
        /// Returns the same fixed object on every call, built only from StringDecoder strings. It
        /// holds one top-level string, a second object containing a nested object with one false
        /// flag, and an info object with two strings. The nested object's key is also the key under
        /// which BuildToolList returns its array.
        /// </summary>
        private JObject BuildInitializeResult(JObject parameters)
        {
            return new JObject
            {
                [StringDecoder.zc(720571298)] = StringDecoder.zc(720571272),
                [StringDecoder.zc(720571291)] = new JObject
                {
                    [StringDecoder.zc(720571364)] = new JObject
                    {
                        [StringDecoder.zc(720571384)] = false
                    }
                },
                [StringDecoder.zc(720571338)] = new JObject
                {
                    [StringDecoder.zc(720596405)] = StringDecoder.zc(720571349),
                    [StringDecoder.zc(720571171)] = StringDecoder.zc(720571185)
                }
            };
        }

        /// <summary>
        /// 生成工具列表
        /// </summary>
        private JObject BuildToolList()
        {
            // Builds the catalog returned for tool listing. Schema keys and type names are fetched
            // once into locals and reused, and each entry comes from BuildTool with a name, a
            // description and a properties object. The names must equal those compared in
            // GetToolKind, CallTool and the Execute methods, because dispatch matches the same
            // StringDecoder strings.
            string typeKey = StringDecoder.zc(720590447);
            string descriptionKey = StringDecoder.zc(720571160);
            string stringType = StringDecoder.zc(720571141);
            string integerType = StringDecoder.zc(720569692);
            string booleanType = StringDecoder.zc(720582106);
            string arrayType = StringDecoder.zc(720584679);
            string itemsKey = StringDecoder.zc(720584699);
            string fileKey = StringDecoder.zc(720598969);
            string hostKey = StringDecoder.zc(720582837);
            string sheetKey = StringDecoder.zc(720599724);
            string rangeKey = StringDecoder.zc(720572900);
            string rowKey = StringDecoder.zc(720597847);
            string columnKey = StringDecoder.zc(720597673);
            string macroKey = StringDecoder.zc(720598816);
            string argumentsKey = StringDecoder.zc(720582738);
            string enabledKey = StringDecoder.zc(720594029);

            // fileArg and hostArg are built once and placed into many tools' properties. Json.NET
            // clones a token that already has a parent when it is added to another container, so
            // each tool ends up holding its own copy.
            JObject fileArg = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720571242) };
            JObject hostArg = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720571217) };

            // The write tool's formula property accepts a string, an array of strings or an array
            // of string arrays. These match the single formula, formula row and formula grid that
            // ExecuteWorkbookTool parses. The macro tool's mode property lists three values, which
            // CallTool maps in order to IsHostProject detection, workbook and host.
            JArray tools = new JArray
            {
                BuildTool(StringDecoder.zc(720571024), StringDecoder.zc(720571135), new JObject()),
                BuildTool(StringDecoder.zc(720570884), StringDecoder.zc(720570899), new JObject { [fileKey] = fileArg }),
                BuildTool(StringDecoder.zc(720569788), StringDecoder.zc(720569732), new JObject { [fileKey] = fileArg }),
                BuildTool(StringDecoder.zc(720569799), StringDecoder.zc(720569646), new JObject
                {
                    [fileKey] = fileArg,
                    [sheetKey] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720569631) },
                    [StringDecoder.zc(720569678)] = new JObject { [typeKey] = integerType, [descriptionKey] = StringDecoder.zc(720569682) },
                    [StringDecoder.zc(720569485)] = new JObject { [typeKey] = integerType, [descriptionKey] = StringDecoder.zc(720569475) }
                }),
                BuildTool(StringDecoder.zc(720569568), StringDecoder.zc(720569551), new JObject
                {
                    [fileKey] = fileArg,
                    [rangeKey] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720570248) }
                }),
                BuildTool(StringDecoder.zc(720570177), StringDecoder.zc(720570024), new JObject { [fileKey] = fileArg }),
                BuildTool(StringDecoder.zc(720570101), StringDecoder.zc(720570055), new JObject { [fileKey] = fileArg }),
                BuildTool(StringDecoder.zc(720569982), StringDecoder.zc(720569921), new JObject
                {
                    [fileKey] = fileArg,
                    [StringDecoder.zc(720568638)] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720568589) },
                    [StringDecoder.zc(720597474)] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720568602) },
                    [StringDecoder.zc(720568679)] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720568688) }
                }),
                BuildTool(StringDecoder.zc(720568511), StringDecoder.zc(720568458), new JObject
                {
                    [fileKey] = fileArg,
                    [rowKey] = new JObject { [typeKey] = integerType, [descriptionKey] = StringDecoder.zc(720568557) },
                    [columnKey] = new JObject { [typeKey] = integerType, [descriptionKey] = StringDecoder.zc(720568570) }
                }),
                BuildTool(StringDecoder.zc(720568515), StringDecoder.zc(720568360), new JObject
                {
                    [fileKey] = fileArg,
                    [rowKey] = new JObject { [typeKey] = integerType, [descriptionKey] = StringDecoder.zc(720568343) },
                    [columnKey] = new JObject { [typeKey] = integerType, [descriptionKey] = StringDecoder.zc(720568408) }
                }),
                BuildTool(StringDecoder.zc(720569245), StringDecoder.zc(720569324), new JObject
                {
                    [fileKey] = fileArg,
                    [rangeKey] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720569015) },
                    [sheetKey] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720568942) },
                    [rowKey] = new JObject { [typeKey] = integerType, [descriptionKey] = StringDecoder.zc(720568921) },
                    [columnKey] = new JObject { [typeKey] = integerType, [descriptionKey] = StringDecoder.zc(720584176) },
                    [StringDecoder.zc(720590695)] = new JObject { [descriptionKey] = StringDecoder.zc(720584043) },
                    [StringDecoder.zc(720597569)] = new JObject
                    {
                        [descriptionKey] = StringDecoder.zc(720583924),
                        [StringDecoder.zc(720584595)] = new JArray
                        {
                            new JObject { [typeKey] = stringType },
                            new JObject { [typeKey] = arrayType, [itemsKey] = new JObject { [typeKey] = stringType } },
                            new JObject
                            {
                                [typeKey] = arrayType,
                                [itemsKey] = new JObject { [typeKey] = arrayType, [itemsKey] = new JObject { [typeKey] = stringType } }
                            }
                        }
                    }
                }),
                BuildTool(StringDecoder.zc(720584655), StringDecoder.zc(720584671), new JObject
                {
                    [StringDecoder.zc(720583142)] = new JObject
                    {
                        [typeKey] = stringType,
                        [descriptionKey] = StringDecoder.zc(720583163),
                        [StringDecoder.zc(720583002)] = new JArray { StringDecoder.zc(720582831), StringDecoder.zc(720574855), StringDecoder.zc(720582816) }
                    },
                    [fileKey] = fileArg,
                    [hostKey] = hostArg,
                    [macroKey] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720582790) },
                    [StringDecoder.zc(720598095)] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720582755) },
                    [argumentsKey] = new JObject { [typeKey] = arrayType, [descriptionKey] = StringDecoder.zc(720583591), [itemsKey] = new JObject { [typeKey] = stringType } }
                }),
                BuildTool(StringDecoder.zc(720583566), StringDecoder.zc(720583572), new JObject
                {
                    [fileKey] = fileArg,
                    [macroKey] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720582790) },
                    [argumentsKey] = new JObject { [typeKey] = arrayType, [descriptionKey] = StringDecoder.zc(720583591), [itemsKey] = new JObject { [typeKey] = stringType } }
                }),
                BuildTool(StringDecoder.zc(720583545), StringDecoder.zc(720583492), new JObject
                {
                    [hostKey] = hostArg,
                    [macroKey] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720582790) },
                    [argumentsKey] = new JObject { [typeKey] = arrayType, [descriptionKey] = StringDecoder.zc(720583591), [itemsKey] = new JObject { [typeKey] = stringType } }
                }),
                BuildTool(StringDecoder.zc(720583213), StringDecoder.zc(720583224), new JObject()),
                BuildTool(StringDecoder.zc(720583267), StringDecoder.zc(720583240), new JObject { [fileKey] = fileArg }),
                BuildTool(StringDecoder.zc(720582037), StringDecoder.zc(720582141), new JObject
                {
                    [fileKey] = fileArg,
                    [enabledKey] = new JObject { [typeKey] = booleanType, [descriptionKey] = StringDecoder.zc(720581928) }
                }),
                BuildTool(StringDecoder.zc(720581997), StringDecoder.zc(720582010), new JObject
                {
                    [enabledKey] = new JObject { [typeKey] = booleanType, [descriptionKey] = StringDecoder.zc(720581928) }
                }),
                BuildTool(StringDecoder.zc(720581771), StringDecoder.zc(720581867), new JObject
                {
                    [fileKey] = fileArg,
                    [rangeKey] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720581746) }
                }),
                BuildTool(StringDecoder.zc(720582439), StringDecoder.zc(720582408), new JObject
                {
                    [fileKey] = fileArg,
                    [sheetKey] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720568942) },
                    [rangeKey] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720582321) }
                }),
                BuildTool(StringDecoder.zc(720582350), StringDecoder.zc(720582359), new JObject
                {
                    [fileKey] = fileArg,
                    [rangeKey] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720582216) }
                }),
                BuildTool(StringDecoder.zc(720581003), StringDecoder.zc(720581015), new JObject
                {
                    [StringDecoder.zc(720580664)] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720580619) },
                    [StringDecoder.zc(720580694)] = new JObject { [typeKey] = booleanType, [descriptionKey] = StringDecoder.zc(720581546) }
                }),
                BuildTool(StringDecoder.zc(720581387), StringDecoder.zc(720581487), new JObject()),
                BuildTool(StringDecoder.zc(720581358), StringDecoder.zc(720581365), new JObject()),
                BuildTool(StringDecoder.zc(720580010), StringDecoder.zc(720580019), new JObject
                {
                    [StringDecoder.zc(720579856)] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720579937) }
                }),
                BuildTool(StringDecoder.zc(720579954), StringDecoder.zc(720579927), new JObject
                {
                    [StringDecoder.zc(720579800)] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720579794) }
                }),
                BuildTool(StringDecoder.zc(720579585), StringDecoder.zc(720579692), new JObject { [hostKey] = hostArg }),
                BuildTool(StringDecoder.zc(720580541), StringDecoder.zc(720580489), new JObject { [hostKey] = hostArg }),
                BuildTool(StringDecoder.zc(720580564), StringDecoder.zc(720580412), new JObject
                {
                    [hostKey] = hostArg,
                    [StringDecoder.zc(720580471)] = new JObject { [typeKey] = stringType, [descriptionKey] = StringDecoder.zc(720580416) }
                }),
                BuildTool(StringDecoder.zc(720580279), StringDecoder.zc(720580254), new JObject
                {
                    [hostKey] = hostArg,
                    [StringDecoder.zc(720580327)] = new JObject { [typeKey] = integerType, [descriptionKey] = StringDecoder.zc(720580343) }
                }),
                BuildTool(StringDecoder.zc(720580304), StringDecoder.zc(720580158), new JObject { [hostKey] = hostArg }),
                BuildTool(StringDecoder.zc(720580175), StringDecoder.zc(720580180), new JObject
                {
                    [hostKey] = hostArg,
                    [enabledKey] = new JObject { [typeKey] = booleanType, [descriptionKey] = StringDecoder.zc(720581928) }
                })
            };
            // Wraps the array under the same key that BuildInitializeResult uses for its nested
            // object.
            return new JObject { [StringDecoder.zc(720571364)] = tools };
        }

        /// <summary>
        /// Produces one catalog entry: name, description, and an input schema object. The schema's
        /// type is a fixed StringDecoder string, and its properties are the given object inserted
        /// as is.
        /// </summary>
        private JObject BuildTool(string name, string description, JObject properties)
        {
            return new JObject
            {
                [StringDecoder.zc(720596405)] = name,
                [StringDecoder.zc(720571160)] = description,
                [StringDecoder.zc(720578995)] = new JObject
                {
                    [StringDecoder.zc(720590447)] = StringDecoder.zc(720578973),
                    [StringDecoder.zc(720578960)] = properties
                }
            };
        }

        /// <summary>
        /// 执行工具调用：按工具类别选择目标并限时执行
        /// </summary>
        private JObject CallTool(JObject parameters)
        {
            // Runs one tool call. Two alias names are first rewritten into the macro tool with a
            // forced mode. Then a timeout is chosen, the kind from GetToolKind is refined for the
            // macro tool, a target is found for that kind, and the matching Execute method runs on
            // a pool thread. JObject results flagged as errors pass through; anything else is
            // serialized into a non-error text result.
            string toolName = parameters?[StringDecoder.zc(720596405)]?.ToString();
            // Missing or non-object arguments become an empty JObject, so the alias rewrite and
            // every argument lookup below can index it without a null check.
            JObject arguments = parameters?[StringDecoder.zc(720579043)] as JObject ?? new JObject();
            if (string.Equals(toolName, StringDecoder.zc(720583566), StringComparison.OrdinalIgnoreCase))
            {
                // Aliases overwrite any mode the caller sent. For example, calling the first alias
                // with the host mode value still runs in workbook mode.
                arguments[StringDecoder.zc(720583142)] = StringDecoder.zc(720574855);
                toolName = StringDecoder.zc(720584655);
            }
            else if (string.Equals(toolName, StringDecoder.zc(720583545), StringComparison.OrdinalIgnoreCase))
            {
                arguments[StringDecoder.zc(720583142)] = StringDecoder.zc(720582816);
                toolName = StringDecoder.zc(720584655);
            }

            try
            {
                // The default is 30 s, and the macro tool and the module-run tool get 300 s. The
                // third branch sets 30 s, the same as the default, so that tool keeps the default.
                int timeoutMs = 30000;
                if (string.Equals(toolName, StringDecoder.zc(720584655), StringComparison.OrdinalIgnoreCase))
                {
                    timeoutMs = 300000;
                }
                else if (string.Equals(toolName, StringDecoder.zc(720569982), StringComparison.OrdinalIgnoreCase))
                {
                    timeoutMs = 300000;
                }
                else if (string.Equals(toolName, StringDecoder.zc(720579954), StringComparison.OrdinalIgnoreCase))
                {
                    timeoutMs = 30000;
                }

                object result = null;
                ToolKind kind = GetToolKind(toolName);
                if (string.Equals(toolName, StringDecoder.zc(720584655), StringComparison.OrdinalIgnoreCase))
                {
                    // The mode is trimmed and lowercased, so padding or upper case still matches.
                    // A missing or blank mode means the first value, which is detection. Any
                    // unrecognized value returns an error result before any target lookup.
                    string mode = (arguments[StringDecoder.zc(720583142)]?.ToString() ?? StringDecoder.zc(720582831)).Trim().ToLowerInvariant();
                    if (string.IsNullOrWhiteSpace(mode))
                    {
                        mode = StringDecoder.zc(720582831);
                    }
                    if (mode == StringDecoder.zc(720582816))
                    {
                        kind = ToolKind.Host;
                    }
                    else if (mode == StringDecoder.zc(720574855))
                    {
                        kind = ToolKind.Workbook;
                    }
                    else if (mode == StringDecoder.zc(720582831))
                    {
                        // IsHostProject decides here, and any failure inside it counts as
                        // workbook.
                        kind = IsHostProject() ? ToolKind.Host : ToolKind.Workbook;
                    }
                    else
                    {
                        return BuildToolResult(StringDecoder.zc(720579059), true);
                    }
                }

                if (kind == ToolKind.Vbe)
                {
                    // Task.Wait with a timeout only stops waiting: the tool keeps running on its
                    // pool thread, and its later result is discarded. An exception thrown by the
                    // tool surfaces from Wait or Result wrapped in AggregateException, which the
                    // outer catch unwraps.
                    Task<object> task = Task.Run(() => ExecuteVbeTool(toolName, arguments));
                    if (!task.Wait(timeoutMs))
                    {
                        return BuildToolResult(string.Format(StringDecoder.zc(720578836), toolName, timeoutMs), true);
                    }
                    result = task.Result;
                }
                else if (kind == ToolKind.Host)
                {
                    // Host lookup order. An explicit host id must resolve to a present host, or
                    // the call fails. Without an id, the host found from the editor window handle
                    // is tried first, then ResolveHostContext(true).
                    string hostId = arguments[StringDecoder.zc(720582837)]?.ToString();
                    CallSiteHost.HostContext host = null;
                    if (!string.IsNullOrEmpty(hostId))
                    {
                        host = CallSiteHost.FindHostContext(hostId);
                        if (host == null || !host.IsPresent())
                        {
                            return BuildToolResult(StringDecoder.zc(720578909) + hostId + StringDecoder.zc(720578748), true);
                        }
                    }
                    else
                    {
                        IntPtr hwnd = new IntPtr(ResolveVbeHwnd());
                        if (hwnd != IntPtr.Zero)
                        {
                            host = CallSiteHost.FindByWindowHandle(hwnd);
                        }
                        if (host == null || !host.IsPresent())
                        {
                            host = CallSiteHost.ResolveHostContext(true);
                            if (host == null || !host.IsPresent())
                            {
                                return BuildToolResult(StringDecoder.zc(720578711), true);
                            }
                        }
                    }

                    Task<object> task = Task.Run(() => ExecuteHostTool(toolName, arguments, host));
                    if (!task.Wait(timeoutMs))
                    {
                        return BuildToolResult(string.Format(StringDecoder.zc(720578782), toolName, timeoutMs), true);
                    }
                    result = task.Result;
                }
                else
                {
                    // Workbook lookup order. An explicit file path must resolve to an entry with a
                    // live instance, or the call fails. Without a path, the code tries the
                    // connected project path, then the entry found from the editor window handle,
                    // then the first valid cache entry, stopping at the first with an instance.
                    string filePath = arguments[StringDecoder.zc(720598969)]?.ToString();
                    ComObjectCache.WindowInfo target = null;
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        target = ComObjectCache.ResolveFile(filePath);
                        if (target == null || !target.HasInstance())
                        {
                            return BuildToolResult(StringDecoder.zc(720578667) + filePath + StringDecoder.zc(720598149), true);
                        }
                    }
                    else
                    {
                        string connectedPath = GetConnectedProjectPath();
                        if (!string.IsNullOrWhiteSpace(connectedPath))
                        {
                            // Failures while resolving the connected path are ignored so the
                            // window-handle and first-entry fallbacks can still run.
                            try
                            {
                                target = ComObjectCache.ResolveFile(connectedPath);
                                target?.HasInstance();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        if (target == null || !target.HasInstance())
                        {
                            IntPtr hwnd = new IntPtr(ResolveVbeHwnd());
                            if (hwnd != IntPtr.Zero)
                            {
                                target = ComObjectCache.FromHandle(hwnd);
                                target?.HasInstance();
                            }
                        }
                        if (target == null || !target.HasInstance())
                        {
                            target = ComObjectCache.FindFirstValidEntry();
                            target?.HasInstance();
                        }
                        if (target == null || !target.HasInstance())
                        {
                            return BuildToolResult(StringDecoder.zc(720578628), true);
                        }
                    }

                    Task<object> task = Task.Run(() => ExecuteWorkbookTool(toolName, arguments, target));
                    if (!task.Wait(timeoutMs))
                    {
                        return BuildToolResult(string.Format(StringDecoder.zc(720579527), toolName, timeoutMs), true);
                    }
                    result = task.Result;
                }

                // Only a JObject whose error flag is true is passed through unchanged. Any other
                // result, including a BuildToolResult with the flag false, is serialized and
                // wrapped again as text.
                if (result is JObject toolResult)
                {
                    JToken errorFlag = toolResult[StringDecoder.zc(720579424)];
                    bool isError = errorFlag != null && errorFlag.Value<bool>();
                    if (isError)
                    {
                        return toolResult;
                    }
                }
                // Dictionaries, lists and JObjects all serialize through Json.NET with
                // indentation, and a null result becomes the text null.
                string json = JsonConvert.SerializeObject(result, Formatting.Indented);
                return BuildToolResult(json, false);
            }
            catch (Exception ex)
            {
                // A handler's exception reaches here wrapped by task.Result; its own message is shown.
                return BuildToolResult(StringDecoder.zc(720579446) + (ex is AggregateException ? ex.GetBaseException() : ex).Message, true);
            }
        }

        /// <summary>
        /// Classifies by exact, case-sensitive name. Six names are VBE tools, six are host tools,
        /// and everything else, including a blank name and the macro tool, is a workbook tool.
        /// CallTool matches aliases ignoring case, but this check does not, so the name must match
        /// the catalog spelling to reach its handler.
        /// </summary>
        private ToolKind GetToolKind(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return ToolKind.Workbook;
            }
            if (name == StringDecoder.zc(720583213) || name == StringDecoder.zc(720581997) || name == StringDecoder.zc(720581387)
                || name == StringDecoder.zc(720581358) || name == StringDecoder.zc(720580010) || name == StringDecoder.zc(720579954))
            {
                return ToolKind.Vbe;
            }
            if (name == StringDecoder.zc(720579585) || name == StringDecoder.zc(720580541) || name == StringDecoder.zc(720580564)
                || name == StringDecoder.zc(720580279) || name == StringDecoder.zc(720580304) || name == StringDecoder.zc(720580175))
            {
                return ToolKind.Host;
            }
            return ToolKind.Workbook;
        }

        /// <summary>
        /// 判断当前连接的项目是否属于宿主程序（而非工作簿）
        /// </summary>
        private bool IsHostProject()
        {
            // First asks the module manager two late-bound questions about the active project:
            // true from the first means host, and true from the second means not host. If neither
            // is true, or either object is missing, the connected path's lowercased extension is
            // compared with six StringDecoder extensions, and no path means not host. Any
            // exception, including a non-boolean answer, gives false.
            try
            {
                dynamic host = SessionState.ActiveProject;
                VbaModuleManager manager = SessionState.GetModuleManager() as VbaModuleManager;
                if (host != null && manager != null)
                {
                    if (InvokeDynamicMember(manager, StringDecoder.zc(720579423), host))
                        return true;
                    if (InvokeDynamicMember(manager, StringDecoder.zc(720579243), host))
                        return false;
                }

                string path = GetConnectedProjectPath();
                if (string.IsNullOrWhiteSpace(path))
                    return false;

                string extension = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;
                return extension == StringDecoder.zc(720579254)
                    || extension == StringDecoder.zc(720579211)
                    || extension == StringDecoder.zc(720579231)
                    || extension == StringDecoder.zc(720579219)
                    || extension == StringDecoder.zc(720579300)
                    || extension == StringDecoder.zc(720579320);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 执行 VBE 窗口与备份类工具
        /// </summary>
        private object ExecuteVbeTool(string name, JObject args)
        {
            // A new BackupRunner is built for the current editor object on each call. Handles the
            // window-status, pin, backup-all, list, single backup and restore tools by name, and
            // other names get an unknown-tool error result. The status and pin tools do not touch
            // the runner.
            BackupRunner runner = new BackupRunner(Vbe);
            if (name == StringDecoder.zc(720583213))
            {
                // VbeHwnd, GetVbeWindowStatus and both IsVbeForeground reads each resolve the
                // handle again. This dictionary can therefore trigger up to four handle reads,
                // each with its own retries, and the two foreground reads can disagree.
                return new Dictionary<string, object>
                {
                    [StringDecoder.zc(720579276)] = VbeHwnd,
                    [StringDecoder.zc(720579266)] = GetVbeWindowStatus(),
                    [StringDecoder.zc(720579119)] = IsVbeForeground,
                    ["message"] = IsVbeForeground ? StringDecoder.zc(720579093) : StringDecoder.zc(720579128)
                };
            }
            if (name == StringDecoder.zc(720581997))
            {
                // A missing enabled flag defaults to true, so pinning with no arguments turns the
                // pin on.
                bool enabled = args[StringDecoder.zc(720594029)]?.Value<bool>() ?? true;
                return ResultFactory.PinVbeWindow(enabled, null, 0);
            }
            if (name == StringDecoder.zc(720581387))
                return runner.BackupAll();
            if (name == StringDecoder.zc(720581358))
                return runner.ListAllArchives();
            if (name == StringDecoder.zc(720580010))
                return runner.Backup(args[StringDecoder.zc(720579856)]?.ToString());
            if (name == StringDecoder.zc(720579954))
                return runner.Restore(args[StringDecoder.zc(720579800)]?.ToString());
            return BuildToolResult(StringDecoder.zc(720579170) + name, true);
        }

        /// <summary>
        /// 执行宿主程序类工具
        /// </summary>
        private object ExecuteHostTool(string name, JObject args, CallSiteHost.HostContext host)
        {
            // Dispatches host tools by exact name to CallSiteHost or ExtensionTools, using the
            // host chosen by CallTool. The macro tool shares its argument handling with the
            // workbook branch but runs through CallSiteHost.ExecuteAndReport.
            if (name == StringDecoder.zc(720579585))
                return CallSiteHost.ExtractEntries(host);
            if (name == StringDecoder.zc(720580541))
                return CallSiteHost.DescribeWindow(host);
            if (name == StringDecoder.zc(720580564))
            {
                string member = args[StringDecoder.zc(720580471)]?.ToString();
                return CallSiteHost.LookupMember(host, member);
            }
            if (name == StringDecoder.zc(720580279))
            {
                // The read length defaults to 4000 when absent. A value that is not an integer
                // throws, and CallTool turns that into an error result.
                int maxLength = args[StringDecoder.zc(720580327)]?.Value<int>() ?? 4000;
                return CallSiteHost.ReadValue(host, maxLength);
            }
            if (name == StringDecoder.zc(720580304))
                return ExtensionTools.DescribeHostWindow(host);
            if (name == StringDecoder.zc(720580175))
            {
                bool enabled = args[StringDecoder.zc(720594029)]?.Value<bool>() ?? true;
                return ExtensionTools.PinHostWindow(host, enabled);
            }
            if (name == StringDecoder.zc(720584655))
            {
                string macroName = args[StringDecoder.zc(720598816)]?.ToString();
                JArray macroArgs = args[StringDecoder.zc(720582738)] as JArray;
                if (string.IsNullOrWhiteSpace(macroName))
                {
                    return BuildToolResult(StringDecoder.zc(720579151), true);
                }
                // '!' separators become '.', so Module1!Main becomes Module1.Main.
                string normalizedName = macroName.Replace('!', '.');
                List<object> callArgs = null;
                // An absent or empty array passes null rather than an empty list. Each element
                // becomes a plain CLR value through ToObject<object>; for example, a JSON 3
                // becomes a long and "x" a string.
                if (macroArgs != null && macroArgs.Count > 0)
                {
                    callArgs = new List<object>();
                    foreach (JToken item in macroArgs)
                    {
                        callArgs.Add(item.ToObject<object>());
                    }
                }
                // The connected project path wins. The host's own path is only a fallback, and
                // without either the call fails before anything runs.
                string projectPath = GetConnectedProjectPath();
                if (string.IsNullOrWhiteSpace(projectPath))
                {
                    projectPath = FindProjectPath(host);
                }
                if (string.IsNullOrWhiteSpace(projectPath))
                {
                    return BuildToolResult(StringDecoder.zc(720577934), true);
                }
                return CallSiteHost.ExecuteAndReport(host, projectPath, normalizedName, callArgs);
            }
            return BuildToolResult(StringDecoder.zc(720579170) + name, true);
        }

        /// <summary>
        /// 执行工作簿类工具
        /// </summary>
        private object ExecuteWorkbookTool(string name, JObject args, ComObjectCache.WindowInfo target)
        {
            // Dispatches workbook tools by exact name against the target chosen in CallTool. Many
            // branches read optional arguments with defaults and hand off to ComObjectCache or
            // WindowNative. The entry-listing, module-run, cell-info, write and macro branches
            // hold their own logic, and two names are passed on to ExecuteVbeTool.
            if (name == StringDecoder.zc(720571024))
                return ComObjectCache.ExtractRecords(target);
            if (name == StringDecoder.zc(720570884))
                return ComObjectCache.ReadWorkbookInfo(target);
            if (name == StringDecoder.zc(720569788))
                return ComObjectCache.ExpandRecords(target);
            if (name == StringDecoder.zc(720569799))
            {
                string sheet = args[StringDecoder.zc(720599724)]?.ToString();
                // Defaults are 100 rows and 50 columns. Without a sheet name, the grid comes from
                // BuildGrid with those limits and false; with one, it comes from ReadTable for
                // that sheet.
                int maxRows = args[StringDecoder.zc(720569678)]?.Value<int>() ?? 100;
                int maxColumns = args[StringDecoder.zc(720569485)]?.Value<int>() ?? 50;
                if (string.IsNullOrEmpty(sheet))
                {
                    return ComObjectCache.BuildGrid(target, maxRows, maxColumns, false);
                }
                return ComObjectCache.ReadTable(target, sheet, maxRows, maxColumns);
            }
            if (name == StringDecoder.zc(720569568))
            {
                string range = args[StringDecoder.zc(720572900)]?.ToString();
                if (string.IsNullOrWhiteSpace(range))
                {
                    return BuildToolResult(StringDecoder.zc(720577885), true);
                }
                return ComObjectCache.BuildPagedGrid(target, range);
            }
            if (name == StringDecoder.zc(720570177))
                return ComObjectCache.BuildGrid(target);
            if (name == StringDecoder.zc(720570101))
            {
                try
                {
                    // Formats the entries as text. Exactly three entries get a fixed labelled
                    // layout followed by a blank line and two closing lines. Any other count, for
                    // example 5, gets lines numbered 1 to 5 from one format string. Null or empty
                    // entries, and any exception, return error results.
                    List<ComObjectCache.ResultEntry> entries = ComObjectCache.ReadEntries(target);
                    if (entries == null || entries.Count == 0)
                    {
                        return BuildToolResult(StringDecoder.zc(720577766), true);
                    }
                    var lines = new List<string>();
                    int count = entries.Count;
                    lines.Add(StringDecoder.zc(720577599));
                    lines.Add(StringDecoder.zc(720577564));
                    if (count == 3)
                    {
                        lines.Add(StringDecoder.zc(720577644) + entries[0].First() + StringDecoder.zc(720577649) + entries[0].Second() + StringDecoder.zc(720577608));
                        lines.Add(StringDecoder.zc(720577602) + entries[1].First() + StringDecoder.zc(720577649) + entries[1].Second() + StringDecoder.zc(720577608));
                        lines.Add(StringDecoder.zc(720578465) + entries[2].First() + StringDecoder.zc(720577649) + entries[2].Second() + StringDecoder.zc(720577608));
                        lines.Add(string.Empty);
                        lines.Add(StringDecoder.zc(720578436));
                        lines.Add(StringDecoder.zc(720578547));
                    }
                    else
                    {
                        for (int i = 0; i < count; i++)
                        {
                            lines.Add(string.Format(StringDecoder.zc(720578362), i + 1, entries[i].First(), entries[i].Second()));
                        }
                    }
                    // Lines are joined with one StringDecoder separator, and the same separator is
                    // appended once at the end.
                    string text = string.Join(StringDecoder.zc(720576070), lines) + StringDecoder.zc(720576070);
                    return new Dictionary<string, object> { [StringDecoder.zc(720568638)] = text };
                }
                catch (Exception ex)
                {
                    return BuildToolResult(StringDecoder.zc(720578403) + ex.Message, true);
                }
            }
            if (name == StringDecoder.zc(720569982))
            {
                try
                {
                    // The return value and any exception are ignored; the call is made before the
                    // source is activated and the module runs.
                    WindowNative.GetWindowInfo(target);
                }
                catch
                {
                }
                ActivateSource(target);

                // Missing or blank module code and module name fall back to StringDecoder
                // defaults; the procedure name stays null when absent. Result and Error are reset
                // so that only values set by this run are read after the join.
                var run = new VbaRunContext { Project = target };
                run.ModuleCode = args[StringDecoder.zc(720568638)]?.ToString();
                if (string.IsNullOrWhiteSpace(run.ModuleCode))
                {
                    run.ModuleCode = StringDecoder.zc(720578378);
                }
                run.ModuleName = args[StringDecoder.zc(720597474)]?.ToString();
                if (string.IsNullOrWhiteSpace(run.ModuleName))
                {
                    run.ModuleName = StringDecoder.zc(720578385);
                }
                run.ProcedureName = args[StringDecoder.zc(720568679)]?.ToString();
                // The process id falls back to 0 and the title to null when the target is null.
                run.ProcessId = target?.GetProcessId() ?? 0;
                run.WindowTitle = target?.GetTitle();
                run.Result = null;
                run.Error = null;

                // The run gets its own background STA thread, as apartment-threaded COM objects
                // expect, and a background thread does not keep the process alive. Join waits 290
                // s, just under the 300 s CallTool allows this tool, so this branch reports its
                // own timeout first.
                Thread thread = new Thread(run.Run) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                if (!thread.Join(290000))
                {
                    return BuildToolResult(StringDecoder.zc(720578214), true);
                }
                // Checks run in order: timeout, then Error, then a null Result, which is also
                // reported as an error.
                if (run.Error != null)
                {
                    return BuildToolResult(StringDecoder.zc(720578187) + run.Error.Message, true);
                }
                if (run.Result == null)
                {
                    return BuildToolResult(StringDecoder.zc(720578274), true);
                }
                return run.Result;
            }
            if (name == StringDecoder.zc(720568511))
            {
                // Row and column default to 1, so a call without them reads the top-left cell.
                int row = args[StringDecoder.zc(720597847)]?.Value<int>() ?? 1;
                int column = args[StringDecoder.zc(720597673)]?.Value<int>() ?? 1;
                return new Dictionary<string, object>
                {
                    [StringDecoder.zc(720597847)] = row,
                    [StringDecoder.zc(720597673)] = column,
                    [StringDecoder.zc(720590695)] = ComObjectCache.ReadCell(target, row, column)
                };
            }
            if (name == StringDecoder.zc(720568515))
            {
                try
                {
                    // With positive row and column, the cell comes from indexing a late-bound
                    // sheet member as [row, column]; otherwise it comes from another member of the
                    // instance. Row, column and address are read directly. The formula flag and
                    // text are read inside try blocks, so a failure there leaves false and null.
                    dynamic instance = target.Instance;
                    if (instance == null)
                    {
                        return BuildToolResult(StringDecoder.zc(720578247), true);
                    }
                    int row = args[StringDecoder.zc(720597847)]?.Value<int>() ?? 0;
                    int column = args[StringDecoder.zc(720597673)]?.Value<int>() ?? 0;
                    dynamic sheet = GetDynamicMember(instance, StringDecoder.zc(720600091));
                    dynamic cell;
                    if (row > 0 && column > 0)
                    {
                        // resultIndexed makes the binder expect the member's result to be indexed
                        // at once with the two values.
                        cell = GetDynamicMember(sheet, StringDecoder.zc(720600156), true)[row, column];
                    }
                    else
                    {
                        cell = GetDynamicMember(instance, StringDecoder.zc(720578086));
                    }
                    int cellRow = GetDynamicMember(cell, StringDecoder.zc(720597080));
                    int cellColumn = GetDynamicMember(cell, StringDecoder.zc(720597074));
                    string address = GetDynamicMember(cell, StringDecoder.zc(720591688));
                    bool hasFormula = false;
                    string formula = null;
                    try
                    {
                        hasFormula = GetDynamicMember(cell, StringDecoder.zc(720578097));
                    }
                    catch
                    {
                    }
                    // The formula text is fetched only when the flag read back as true.
                    if (hasFormula)
                    {
                        try
                        {
                            formula = GetDynamicMember(cell, StringDecoder.zc(720600999));
                        }
                        catch
                        {
                            formula = null;
                        }
                    }
                    return new Dictionary<string, object>
                    {
                        [StringDecoder.zc(720597847)] = cellRow,
                        [StringDecoder.zc(720597673)] = cellColumn,
                        [StringDecoder.zc(720599740)] = address,
                        [StringDecoder.zc(720578048)] = hasFormula,
                        [StringDecoder.zc(720597569)] = formula
                    };
                }
                catch (Exception ex)
                {
                    return BuildToolResult(StringDecoder.zc(720578067) + ex.Message, true);
                }
            }
            if (name == StringDecoder.zc(720569245))
            {
                // Takes a range or a row and column pair, an optional sheet, and either a formula
                // or a value. Each can be a scalar, a flat array (one row) or an array of arrays
                // (a grid). Providing both is an error, and providing neither passes nulls for all
                // six to WriteRange.
                string range = args[StringDecoder.zc(720572900)]?.ToString();
                int row = args[StringDecoder.zc(720597847)]?.Value<int>() ?? 0;
                int column = args[StringDecoder.zc(720597673)]?.Value<int>() ?? 0;
                string sheet = args[StringDecoder.zc(720599724)]?.ToString();
                JToken formulaToken = args[StringDecoder.zc(720597569)];
                JToken valueToken = args[StringDecoder.zc(720590695)];
                string formula = null;
                object value = null;
                List<string> formulaRow = null;
                List<IList<string>> formulaGrid = null;
                List<object> valueRow = null;
                List<IList<object>> valueGrid = null;

                if (formulaToken != null && formulaToken.Type != JTokenType.Null)
                {
                    if (formulaToken.Type == JTokenType.String)
                    {
                        formula = formulaToken.ToString();
                    }
                    else if (formulaToken.Type == JTokenType.Array)
                    {
                        JArray formulaArray = (JArray)formulaToken;
                        // The first element decides the shape: [["=1","=2"],["=3"]] is a grid,
                        // while ["=1","=2"] is a row. A grid with a later item that is not an
                        // array is rejected. JSON nulls stay null, and other items become their
                        // string text, so a number 5 becomes "5".
                        if (formulaArray.Count > 0 && formulaArray[0].Type == JTokenType.Array)
                        {
                            formulaGrid = new List<IList<string>>();
                            foreach (JToken line in formulaArray)
                            {
                                if (line.Type != JTokenType.Array)
                                {
                                    return BuildToolResult(StringDecoder.zc(720578126), true);
                                }
                                var items = new List<string>();
                                foreach (JToken item in (JArray)line)
                                {
                                    items.Add(item.Type == JTokenType.Null ? null : item.ToString());
                                }
                                formulaGrid.Add(items);
                            }
                        }
                        else
                        {
                            formulaRow = new List<string>();
                            foreach (JToken item in formulaArray)
                            {
                                formulaRow.Add(item.Type == JTokenType.Null ? null : item.ToString());
                            }
                        }
                    }
                    else
                    {
                        // Numbers, booleans and objects are rejected as formulas.
                        return BuildToolResult(StringDecoder.zc(720576953), true);
                    }
                }

                if (valueToken != null && valueToken.Type != JTokenType.Null)
                {
                    // Values follow the same shapes, but items keep their JSON types through
                    // ToObject<object>. Any non-array token, including an object, becomes the
                    // single value.
                    if (valueToken.Type == JTokenType.Array)
                    {
                        JArray valueArray = (JArray)valueToken;
                        if (valueArray.Count > 0 && valueArray[0].Type == JTokenType.Array)
                        {
                            valueGrid = new List<IList<object>>();
                            foreach (JToken line in valueArray)
                            {
                                if (line.Type != JTokenType.Array)
                                {
                                    return BuildToolResult(StringDecoder.zc(720576994), true);
                                }
                                var items = new List<object>();
                                foreach (JToken item in (JArray)line)
                                {
                                    items.Add(item.Type == JTokenType.Null ? null : item.ToObject<object>());
                                }
                                valueGrid.Add(items);
                            }
                        }
                        else
                        {
                            valueRow = new List<object>();
                            foreach (JToken item in valueArray)
                            {
                                valueRow.Add(item.Type == JTokenType.Null ? null : item.ToObject<object>());
                            }
                        }
                    }
                    else
                    {
                        value = valueToken.ToObject<object>();
                    }
                }

                // A whitespace-only formula string counts as absent, but an empty array still
                // counts as a formula row or grid. A value of false or 0 counts as present,
                // because only null is tested.
                bool hasFormula = !string.IsNullOrWhiteSpace(formula) || formulaRow != null || formulaGrid != null;
                bool hasValue = value != null || valueRow != null || valueGrid != null;
                if (hasFormula && hasValue)
                {
                    return BuildToolResult(StringDecoder.zc(720576977), true);
                }
                // Without a range, row and column must both be positive and are turned into an A1
                // address; for example, row 5 and column 28 give AB5. Otherwise an error result is
                // returned.
                if (string.IsNullOrWhiteSpace(range))
                {
                    if (row > 0 && column > 0)
                    {
                        range = ColumnName(column) + row.ToString();
                    }
                    else
                    {
                        return BuildToolResult(StringDecoder.zc(720576792), true);
                    }
                }

                try
                {
                    try
                    {
                        WindowNative.GetWindowInfo(target);
                    }
                    catch
                    {
                    }
                    ActivateSource(target);
                    // An ArgumentException from WriteRange gets its own error prefix, separate
                    // from all other failures.
                    return ComObjectCache.WriteRange(target, range, sheet, value, formula, valueRow, formulaRow, valueGrid, formulaGrid);
                }
                catch (ArgumentException ex)
                {
                    return BuildToolResult(StringDecoder.zc(720576677) + ex.Message, true);
                }
                catch (Exception ex)
                {
                    return BuildToolResult(StringDecoder.zc(720576698) + ex.Message, true);
                }
            }
            if (name == StringDecoder.zc(720584655))
            {
                // Workbook form of the macro call. It uses the same name normalization, argument
                // conversion and project path lookup as the host branch, with FindProjectPath on
                // the target's Source as the fallback. A RunMacro failure comes back as a
                // dictionary with a false success flag rather than an error result, so CallTool
                // serializes it as ordinary text.
                string macroName = args[StringDecoder.zc(720598816)]?.ToString();
                JArray macroArgs = args[StringDecoder.zc(720582738)] as JArray;
                if (string.IsNullOrWhiteSpace(macroName))
                {
                    return BuildToolResult(StringDecoder.zc(720576661), true);
                }
                string normalizedName = macroName.Replace('!', '.');
                List<object> callArgs = null;
                if (macroArgs != null && macroArgs.Count > 0)
                {
                    callArgs = new List<object>();
                    foreach (JToken item in macroArgs)
                    {
                        callArgs.Add(item.ToObject<object>());
                    }
                }
                string projectPath = GetConnectedProjectPath();
                if (string.IsNullOrWhiteSpace(projectPath))
                {
                    projectPath = FindProjectPath(target);
                }
                if (string.IsNullOrWhiteSpace(projectPath))
                {
                    return BuildToolResult(StringDecoder.zc(720576562), true);
                }
                try
                {
                    return ComObjectCache.RunMacro(target, projectPath, normalizedName, callArgs);
                }
                catch (Exception ex)
                {
                    return new Dictionary<string, object>
                    {
                        [StringDecoder.zc(720598816)] = normalizedName,
                        [StringDecoder.zc(720600887)] = false,
                        ["message"] = StringDecoder.zc(720577323) + ex.Message,
                        [StringDecoder.zc(720598791)] = StringDecoder.zc(720577334) + ex.Message + StringDecoder.zc(720598184)
                    };
                }
            }
            // These two names are handled by ExecuteVbeTool, which does not use the target.
            if (name == StringDecoder.zc(720583213))
                return ExecuteVbeTool(name, args);
            if (name == StringDecoder.zc(720583267))
                return WindowNative.GetWindowInfo(target);
            if (name == StringDecoder.zc(720582037))
            {
                // A missing enabled flag defaults to true, as in the editor pin tool.
                bool enabled = args[StringDecoder.zc(720594029)]?.Value<bool>() ?? true;
                return WindowNative.SetTopmost(target, enabled);
            }
            if (name == StringDecoder.zc(720581997))
                return ExecuteVbeTool(name, args);
            if (name == StringDecoder.zc(720581771))
            {
                // Statistics and search both require a range and share one error text when it is
                // blank.
                string range = args[StringDecoder.zc(720572900)]?.ToString();
                if (string.IsNullOrWhiteSpace(range))
                {
                    return BuildToolResult(StringDecoder.zc(720577281), true);
                }
                return ComObjectCache.BuildStatisticsReport(target, range);
            }
            if (name == StringDecoder.zc(720582439))
            {
                // Sheet and range may both be null here, and ReadFormulas receives them as given.
                string sheet = args[StringDecoder.zc(720599724)]?.ToString();
                string range = args[StringDecoder.zc(720572900)]?.ToString();
                return ComObjectCache.ReadFormulas(target, sheet, range);
            }
            if (name == StringDecoder.zc(720582350))
            {
                string range = args[StringDecoder.zc(720572900)]?.ToString();
                if (string.IsNullOrWhiteSpace(range))
                {
                    return BuildToolResult(StringDecoder.zc(720577281), true);
                }
                return ComObjectCache.SearchRanges(target, range);
            }
            if (name == StringDecoder.zc(720581003))
            {
                string moduleName = args[StringDecoder.zc(720580664)]?.ToString();
                // force defaults to false, and the module name may be null.
                bool force = args[StringDecoder.zc(720580694)]?.Value<bool>() ?? false;
                return RequestSync(moduleName, force);
            }
            return BuildToolResult(StringDecoder.zc(720579170) + name, true);
        }

        /// <summary>
        /// 列号转字母（1 → A，27 → AA）
        /// </summary>
        private static string ColumnName(int column)
        {
            // Bijective base 26: each step takes (column − 1) mod 26 as the letter and moves on to
            // (column − 1) / 26. 27 gives A, then 1 gives A, so the result is AA; 28 gives AB; 26
            // gives Z. Zero or negative input gives an empty string.
            string result = string.Empty;
            for (; column > 0; column = (column - 1) / 26)
            {
                int remainder = (column - 1) % 26;
                result = ((char)('A' + remainder)).ToString() + result;
            }
            return result;
        }

        /// <summary>
        /// Calls one late-bound method with no arguments on the target's Source, only when both
        /// Source and Instance exist. Any error is ignored so the write or run that follows still
        /// proceeds.
        /// </summary>
        private void ActivateSource(ComObjectCache.WindowInfo target)
        {
            try
            {
                if (target?.Source != null && target.Instance != null)
                {
                    InvokeDynamicMember(target.Source, StringDecoder.zc(720572854));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 请求模块同步：优先走 VBE 同步服务，其次走模块同步服务
        /// </summary>
        private object RequestSync(string moduleName, bool force)
        {
            // Tries the sync server first, but only when it has connections, and a successful
            // answer returns with the first source label. A failed or skipped server falls through
            // to the sync service, whose answer is returned whatever it says, with the second
            // label. With no service, a failure dictionary carries the server's message, or a
            // StringDecoder fallback when it was not tried.
            try
            {
                SyncResult vbeResult = null;
                // The as casts turn an object of another type into null, which is handled the same
                // as no server or no service.
                SyncServer server = SessionState.GetSyncServer() as SyncServer;
                if (server != null && server.HasConnections())
                {
                    vbeResult = server.RequestVbeSync(moduleName, force);
                    if (vbeResult.IsSuccess())
                    {
                        return BuildSyncResult(vbeResult, StringDecoder.zc(720577194));
                    }
                }
                SyncService service = SessionState.GetSyncService() as SyncService;
                if (service != null)
                {
                    SyncResult serviceResult = service.RequestModuleSync(moduleName, force);
                    return BuildSyncResult(serviceResult, StringDecoder.zc(720577210));
                }
                return new Dictionary<string, object>
                {
                    [StringDecoder.zc(720600887)] = false,
                    ["message"] = vbeResult?.GetMessage() ?? StringDecoder.zc(720577167),
                    [StringDecoder.zc(720577270)] = new List<string>(),
                    [StringDecoder.zc(720577218)] = new List<string>(),
                    [StringDecoder.zc(720599022)] = DateTime.Now.ToString(StringDecoder.zc(720597293))
                };
            }
            catch (Exception ex)
            {
                // The exception result has a false flag, the message and two empty module lists,
                // but no timestamp.
                return new Dictionary<string, object>
                {
                    [StringDecoder.zc(720600887)] = false,
                    ["message"] = StringDecoder.zc(720577065) + ex.Message,
                    [StringDecoder.zc(720577270)] = new List<string>(),
                    [StringDecoder.zc(720577218)] = new List<string>()
                };
            }
        }

        /// <summary>
        /// Copies success, message and both module lists from the result. It adds the source label
        /// and the current local time formatted with a StringDecoder pattern.
        /// </summary>
        private Dictionary<string, object> BuildSyncResult(SyncResult result, string source)
        {
            return new Dictionary<string, object>
            {
                [StringDecoder.zc(720600887)] = result.IsSuccess(),
                ["message"] = result.GetMessage(),
                [StringDecoder.zc(720577270)] = result.GetSyncedModules(),
                [StringDecoder.zc(720577218)] = result.GetMissingModules(),
                [StringDecoder.zc(720577082)] = source,
                [StringDecoder.zc(720599022)] = DateTime.Now.ToString(StringDecoder.zc(720597293))
            };
        }

        /// <summary>
        /// 生成工具调用结果
        /// </summary>
        private JObject BuildToolResult(string text, bool isError)
        {
            // Shape of every tool answer. It is a one-item content array whose item has a type and
            // a text, with the same StringDecoder string serving as the type value and the text
            // key. It also carries the error flag that CallTool checks.
            return new JObject
            {
                [StringDecoder.zc(720577032)] = new JArray
                {
                    new JObject
                    {
                        [StringDecoder.zc(720590447)] = StringDecoder.zc(720597730),
                        [StringDecoder.zc(720597730)] = text
                    }
                },
                [StringDecoder.zc(720579424)] = isError
            };
        }

        /// <summary>
        /// 生成MCP成功响应 - 符合官方协议格式
        /// </summary>
        private string BuildSuccess(object requestId, JObject result)
        {
            // Compact JSON-RPC 2.0 envelope that echoes the caller's id as the same kind of JSON
            // token: 7 stays a number and "a" stays a string. A null id is written as JSON null.
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = requestId != null ? JToken.FromObject(requestId) : null,
                ["result"] = result
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// 生成MCP错误响应 - 符合官方协议格式
        /// </summary>
        private string BuildError(object requestId, int code, string message)
        {
            // Same envelope, with an error object holding the code and message instead of a
            // result. It is used for unknown methods and for parse or handler failures.
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = requestId != null ? JToken.FromObject(requestId) : null,
                ["error"] = new JObject
                {
                    ["code"] = code,
                    ["message"] = message
                }
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// TCP 兜底：HttpListener 不可用时直接监听本地端口
        /// </summary>
        private void StartTcpListener()
        {
            // Binds the loopback address on the same port, marks the server running, clears the
            // last error and starts the accept loop with a new token source. The isRunning guard
            // keeps it from replacing a running listener. A bind failure throws back to Start,
            // which records it.
            if (isRunning) return;

            tcpListener = new TcpListener(IPAddress.Loopback, serverPort);
            tcpListener.Start();
            isRunning = true;
            SetLastStartError(null);
            cancellation = new CancellationTokenSource();
            Task.Run(() => TcpAcceptLoopAsync(cancellation.Token));
            Logger.Info(string.Format(StringDecoder.zc(720624641), serverPort));
        }

        private async Task TcpAcceptLoopAsync(CancellationToken ct)
        {
            // Accepts clients until cancelled, stopped or cleared, each on its own task.
            // ObjectDisposedException ends the loop at once. Socket and other errors end it only
            // after cancellation; otherwise the loop tries again.
            while (!ct.IsCancellationRequested && isRunning && tcpListener != null)
            {
                try
                {
                    TcpClient client = await tcpListener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // NoDelay sends small responses without waiting to coalesce them with later
                    // writes.
                    client.NoDelay = true;
                    _ = Task.Run(() => HandleTcpClientAsync(client, ct), ct);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException)
                {
                    if (ct.IsCancellationRequested) break;
                }
                catch (Exception)
                {
                    if (ct.IsCancellationRequested) break;
                }
            }
        }

        /// <summary>
        /// TCP 兜底：读取一条 HTTP 请求 → 分发处理 → 关闭连接
        /// </summary>
        private async Task HandleTcpClientAsync(TcpClient client, CancellationToken ct)
        {
            // Serves exactly one request per connection: read the head, parse headers, read the
            // body, route, then dispose the client. For example, a first read of 600 bytes with
            // the blank line at 200 gives bodyStart 204 and 396 body bytes in hand. With a length
            // of 1000, those 396 bytes are copied and the remaining 604 are read from the stream.
            using (client)
            {
                NetworkStream stream = null;
                try
                {
                    stream = client.GetStream();
                    // The 120 s timeouts apply to the synchronous Write calls used while routing.
                    stream.ReadTimeout = 120000;
                    stream.WriteTimeout = 120000;

                    byte[] head = await ReadRequestHeadAsync(stream, ct).ConfigureAwait(false);
                    if (head == null || head.Length == 0) return;

                    int headerEnd = FindHeaderEnd(head);
                    // No blank line within the head means the header is malformed or too long, and
                    // the connection is dropped without a reply.
                    if (headerEnd < 0) return;

                    string headerText = Encoding.UTF8.GetString(head, 0, headerEnd);
                    int bodyStart = headerEnd + 4;
                    string[] lines = headerText.Split(new[] { StringDecoder.zc(720571530) }, StringSplitOptions.None);
                    if (lines.Length == 0) return;

                    // Only the method and target are used. For example, 'POST /X?a=1 HTTP/1.1'
                    // gives method POST and path /x once the query is cut off and the rest
                    // lowercased.
                    string[] requestLine = lines[0].Split(' ');
                    if (requestLine.Length < 2) return;

                    string method = requestLine[0].Trim().ToUpperInvariant();
                    string path = requestLine[1].Trim();
                    int queryIndex = path.IndexOf('?');
                    if (queryIndex >= 0)
                    {
                        path = path.Substring(0, queryIndex);
                    }
                    path = path.ToLowerInvariant();

                    int contentLength = 0;
                    bool foreignOrigin = false;
                    for (int i = 1; i < lines.Length; i++)
                    {
                        string line = lines[i];
                        // The length value is taken after the first 15 characters of the matching
                        // line. An unparsable value leaves contentLength at 0, and a repeated
                        // header overwrites the earlier one.
                        if (line.StartsWith(StringDecoder.zc(720571549), StringComparison.OrdinalIgnoreCase))
                        {
                            int.TryParse(line.Substring(15).Trim(), out contentLength);
                        }
                        else if (line.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase))
                        {
                            // The origin value is taken after its 7-character header name. A
                            // foreign origin gets a bare 403 before any body is read.
                            foreignOrigin = IsForeignOrigin(line.Substring(7).Trim());
                        }
                    }
                    if (foreignOrigin)
                    {
                        byte[] forbidden = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
                        await stream.WriteAsync(forbidden, 0, forbidden.Length, ct).ConfigureAwait(false);
                        return;
                    }

                    int available = head.Length - bodyStart;
                    byte[] body;
                    // Without a positive length, only bytes already read past the blank line form
                    // the body, and nothing more is read.
                    if (contentLength <= 0)
                    {
                        body = available > 0 ? new byte[available] : Array.Empty<byte>();
                        if (available > 0)
                        {
                            Buffer.BlockCopy(head, bodyStart, body, 0, available);
                        }
                    }
                    else
                    {
                        body = new byte[contentLength];
                        int received = 0;
                        if (available > 0)
                        {
                            int copied = Math.Min(available, contentLength);
                            Buffer.BlockCopy(head, bodyStart, body, 0, copied);
                            received = copied;
                        }
                        while (received < contentLength)
                        {
                            int read = await stream.ReadAsync(body, received, contentLength - received, ct).ConfigureAwait(false);
                            // A closed connection stops reading early; the unread tail of body
                            // stays zero while its length remains contentLength.
                            if (read == 0) break;
                            received += read;
                        }
                    }

                    await RouteHttpRequestAsync(stream, method, path, body, ct).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// TCP 兜底的请求分发：SSE 订阅、消息广播、JSON-RPC 直接响应
        /// </summary>
        private async Task RouteHttpRequestAsync(NetworkStream stream, string method, string path, byte[] body, CancellationToken ct)
        {
            // Raw-socket counterpart of HandleContextAsync, writing fixed StringDecoder texts as
            // the raw responses. OPTIONS is answered for any path, and the stream, message and
            // direct routes each also require a specific method. Anything else gets the fallback
            // response. The using block in HandleTcpClientAsync closes the connection after this
            // returns.
            void WriteText(string text)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }

            // CloseStream is the subscriber's OnClose, which lets Stop close this socket; its
            // errors are ignored.
            void CloseStream()
            {
                try
                {
                    stream.Close();
                }
                catch
                {
                }
            }

            if (method == "OPTIONS")
            {
                WriteText(StringDecoder.zc(720572690));
                stream.Flush();
                return;
            }

            // Writes the response head, registers the subscriber, sends a blank line and flushes.
            // It then starts one pending 1-byte read and polls every second until cancellation,
            // Stop, disconnect, or removal after a failed broadcast. The subscriber is removed on
            // every exit from the loop, including cancellation, which Task.Delay raises and the
            // catch absorbs.
            if (path == StringDecoder.zc(720572624) && method == StringDecoder.zc(720585808))
            {
                WriteText(StringDecoder.zc(720572453));
                var subscriber = new ClientSubscriber { Output = stream, OnClose = CloseStream };
                lock (clientsLock)
                {
                    sseClients.Add(subscriber);
                }
                byte[] connData = Encoding.UTF8.GetBytes("\n\n");
                await stream.WriteAsync(connData, 0, connData.Length, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                // An SSE client sends nothing more: the read ends when it disconnects.
                Task<int> disconnected = stream.ReadAsync(new byte[1], 0, 1, ct);
                try
                {
                    while (!ct.IsCancellationRequested && isRunning && !disconnected.IsCompleted && IsSubscribed(subscriber))
                    {
                        await Task.Delay(1000, ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) { }
                lock (clientsLock)
                {
                    sseClients.Remove(subscriber);
                }
                return;
            }

            if (path == StringDecoder.zc(720573399) && method == "POST")
            {
                // Same broadcast as ForwardMessageAsync. The reply is written to every stream
                // subscriber under the lock, and this connection only gets a fixed
                // acknowledgement.
                string bodyStr = body != null && body.Length != 0 ? Encoding.UTF8.GetString(body) : string.Empty;
                string result = HandleJsonRpc(bodyStr);
                string payload = StringDecoder.zc(720573241) + result + StringDecoder.zc(720573213);
                byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
                lock (clientsLock)
                {
                    foreach (var client in sseClients.ToArray())
                    {
                        try { client.Output.Write(payloadBytes, 0, payloadBytes.Length); } catch { sseClients.Remove(client); }
                    }
                }
                WriteText(StringDecoder.zc(720573204));
                stream.Flush();
                return;
            }

            if (path == StringDecoder.zc(720573106) && method == "POST")
            {
                string bodyStr = body != null && body.Length != 0 ? Encoding.UTF8.GetString(body) : string.Empty;
                string result = HandleJsonRpc(bodyStr);
                byte[] resp = Encoding.UTF8.GetBytes(result);
                // Content-Length is the UTF-8 byte length of the reply and is written before the
                // body, so the client knows where the reply ends.
                WriteText("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + resp.Length.ToString() + "\r\n\r\n");
                stream.Write(resp, 0, resp.Length);
                stream.Flush();
                return;
            }

            WriteText(StringDecoder.zc(720572946));
            stream.Flush();
        }

        private bool IsSubscribed(ClientSubscriber subscriber)
        {
            // Both stream loops poll this under the lock. Once Stop clears the list, or a failed
            // broadcast write removes the entry, the next poll returns false and the loop ends.
            lock (clientsLock)
            {
                return sseClients.Contains(subscriber);
            }
        }

        /// <summary>
        /// A browser names the page that sends a request in its Origin header: only pages of this
        /// machine may call the server; clients that send no Origin are not browsers.
        /// </summary>
        private static bool IsForeignOrigin(string origin)
        {
            return !string.IsNullOrEmpty(origin) && !(Uri.TryCreate(origin, UriKind.Absolute, out Uri uri) && uri.IsLoopback);
        }

        private static int FindHeaderEnd(byte[] data)
        {
            // Returns the index of the first CR LF CR LF, which is where the header text ends, or
            // -1. For 'GET / HTTP/1.1' followed by two CRLFs it returns 14. Input shorter than
            // four bytes returns -1.
            for (int i = 0; i <= data.Length - 4; i++)
            {
                if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 读取请求头（最多 64KB），读到空行即返回已收数据
        /// </summary>
        private static async Task<byte[]> ReadRequestHeadAsync(NetworkStream stream, CancellationToken ct)
        {
            // Reads 4096-byte chunks and rescans the whole buffer after each one, returning as
            // soon as a blank line appears, possibly with body bytes after it. The 65536 check
            // runs before each read, so the buffer can pass it by up to one chunk. If the peer
            // closes first, whatever arrived is returned, and nothing at all gives null.
            var buffer = new MemoryStream();
            byte[] chunk = new byte[4096];
            while (buffer.Length < 65536)
            {
                int read = await stream.ReadAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false);
                if (read == 0) break;
                buffer.Write(chunk, 0, read);
                byte[] data = buffer.ToArray();
                if (FindHeaderEnd(data) >= 0)
                {
                    return data;
                }
            }
            return buffer.Length > 0 ? buffer.ToArray() : null;
        }

        /// <summary>
        /// Builds a runtime-binder call site for a late-bound property read, as target.Name would
        /// be on a dynamic value, with McpServer as the access context. A new site is created on
        /// every call. ResultIndexed tells the binder the result will be indexed next.
        /// </summary>
        private static dynamic GetDynamicMember(object target, string name, bool resultIndexed = false)
        {
            var site = CallSite<Func<CallSite, object, object>>.Create(
                Binder.GetMember(resultIndexed ? CSharpBinderFlags.ResultIndexed : CSharpBinderFlags.None, name, typeof(McpServer),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            return site.Target(site, target);
        }

        /// <summary>
        /// Late-bound call of a method with no arguments; its return value is discarded.
        /// </summary>
        private static void InvokeDynamicMember(object target, string name)
        {
            var site = CallSite<Action<CallSite, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, name, null, typeof(McpServer),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            site.Target(site, target);
        }

        /// <summary>
        /// Late-bound call with one argument, returning the result as dynamic. Callers that test it
        /// in an if rely on it converting to bool at run time.
        /// </summary>
        private static dynamic InvokeDynamicMember(object target, string name, object argument)
        {
            var site = CallSite<Func<CallSite, object, object, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(McpServer),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                    }));
            return site.Target(site, target, argument);
        }

        /// <summary>
        /// Chooses both the Execute method and the target lookup that CallTool uses for a tool.
        /// </summary>
        private enum ToolKind
        {
            Vbe = 0,
            Workbook = 1,
            Host = 2
        }

        /// <summary>
        /// One open event stream: Output receives broadcast frames, and OnClose lets Stop close the
        /// underlying response or socket.
        /// </summary>
        private sealed class ClientSubscriber
        {
            public Stream Output;
            public Action OnClose;
        }

        private sealed partial class VbaRunContext
        {
            /// <summary>
            /// Carries inputs to and outputs from the STA thread. The module-run branch fills the
            /// target, code, names, process id and title, starts Run on the thread, and reads
            /// Result or Error only after Join returns.
            /// </summary>
            public ComObjectCache.WindowInfo Project;
            public int ProcessId;
            public string WindowTitle;
            public string ProcedureName;
            public string ModuleCode;
            public string ModuleName;
            public Dictionary<string, object> Result;
            public Exception Error;
        }
    }
}
