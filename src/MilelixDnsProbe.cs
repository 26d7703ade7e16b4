/*
 * Resolves a fixed pair of hostnames through the operating system resolver and also by sending
 * hand-built DNS queries straight to each configured resolver, recording the addresses, an error
 * text and the elapsed time for each lookup. Scan runs every lookup on the thread pool and waits
 * for all of them, so the slowest resolver sets the total time. Query builds a packet with
 * MakeQuery, sends it over UDP, repeats it over TCP when the reply is truncated, and passes the
 * reply to Parse, which checks the header and question and then follows CNAME records to A
 * records. Lookup failures are stored in each answer's Error field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;

namespace PrilaVia
{
    internal static class MilelixDnsProbe
    {
        internal static readonly string[] Hosts = new[]{"support-portal.example","api.support-portal.example"};
        internal static string Expected{get{return MilelixNetworkSettings.ExpectedDnsAddress;}}
        /// <summary>
        /// Resolvers is evaluated on every access, so the list Scan iterates and the allow-list
        /// Query checks can differ if the policy changes between the two reads.
        /// </summary>
        internal static string[] Resolvers{get{return UnifiedDns.PolicyEnabled?UnifiedDns.ActiveResolvers:MilelixNetworkSettings.Resolvers;}}
        internal static bool Target(string name)
        {
            // Case and one trailing root dot are ignored, and null is treated as empty, which
            // never matches.
            return Hosts.Contains(((name??"").TrimEnd('.')).ToLowerInvariant());
        }

        internal static MilelixDnsScan Scan()
        {
            var systemTasks=Hosts.Select(h=>Task.Run(()=>SystemLookup(h))).ToArray();
            // One task per resolver and host pair, so 3 resolvers and 2 hosts give 6 query tasks;
            // results keep resolver-major order.
            var resolverTasks=Resolvers.SelectMany(r=>Hosts.Select(h=>Task.Run(()=>Query(r,h)))).ToArray();
            Task.WaitAll(systemTasks.Concat(resolverTasks).ToArray());
            return new MilelixDnsScan{SystemAnswers=systemTasks.Select(t=>t.Result).ToArray(),ResolverAnswers=resolverTasks.Select(t=>t.Result).ToArray()};
        }

        internal static MilelixDnsAnswer SystemLookup(string host)
        {
            var a=new MilelixDnsAnswer{Host=host,Resolver="Windows"};
            var w=Stopwatch.StartNew();
            var task=Task.Run(()=>{
                var r=new MilelixDnsAnswer{Host=host,Resolver="Windows"};
                try{r.Addresses=Dns.GetHostAddresses(host).Select(ip=>ip.ToString()).Distinct().ToArray();if(r.Addresses.Length==0)r.Error="بدون پاسخ";}
                catch(Exception ex){r.Error=ex.GetBaseException().Message;}
                return r;
            });
            // On timeout the inner task is not cancelled; it keeps running and its result is
            // discarded.
            if(task.Wait(6000))a=task.Result;else a.Error="پایان مهلت تبدیل نام (۶ ثانیه)";
            a.Milliseconds=w.ElapsedMilliseconds;
            return a;
        }

        internal static MilelixDnsAnswer Query(string resolver,string host)
        {
            var a=new MilelixDnsAnswer{Host=host,Resolver=resolver};
            var w=Stopwatch.StartNew();
            try
            {
                // This guard applies even when Query is called directly, so only configured
                // resolvers and the listed hosts are ever queried.
                if(!Resolvers.Contains(resolver)||!Target(host))throw new InvalidOperationException("هدف آزمون مجاز نیست.");
                var idBytes=new byte[2];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(idBytes);
                // Random 16-bit transaction ID; Parse rejects any reply whose ID differs.
                ushort id=(ushort)((idBytes[0]<<8)|idBytes[1]);
                byte[] query=MakeQuery(host,id),response;
                using(var udp=new UdpClient(AddressFamily.InterNetwork))
                {
                    // The resolver must be an IPv4 literal because of IPAddress.Parse and the
                    // InterNetwork socket; the socket is bound before Connect.
                    udp.Client.ReceiveTimeout=2500;udp.Client.SendTimeout=2500;UnifiedDirect.Bind(udp.Client,resolver);udp.Connect(IPAddress.Parse(resolver),53);udp.Send(query,query.Length);
                    IPEndPoint remote=null;response=udp.Receive(ref remote);
                    if(!remote.Address.Equals(IPAddress.Parse(resolver))||remote.Port!=53)throw new IOException("پاسخ از مقصد موردنظر نبود.");
                }
                // Bit 0x02 of byte 2 is the TC flag; the same query, with the same ID, is resent
                // over TCP.
                if(response.Length>=4&&(response[2]&0x02)!=0)response=QueryTcp(resolver,query);
                a.Addresses=Parse(response,host,id);
                if(a.Addresses.Length==0)a.Error="رکورد IPv4 دریافت نشد";
            }
            catch(Exception ex){a.Error=ex is SocketException ? "عدم دریافت پاسخ DNS؛ "+((SocketException)ex).SocketErrorCode : ex.GetBaseException().Message;}
            a.Milliseconds=w.ElapsedMilliseconds;
            return a;
        }


        private static byte[] QueryTcp(string resolver,byte[] query)
        {
            using(var client=new TcpClient(AddressFamily.InterNetwork))
            {
                UnifiedDirect.Bind(client.Client,resolver);
                var asyncResult=client.BeginConnect(IPAddress.Parse(resolver),53,null,null);
                using(asyncResult.AsyncWaitHandle)
                {
                    if(!asyncResult.AsyncWaitHandle.WaitOne(2500))throw new IOException("مهلت DNS روی TCP پایان یافت.");
                    client.EndConnect(asyncResult);
                }
                client.ReceiveTimeout=2500;client.SendTimeout=2500;
                using(var stream=client.GetStream())
                {
                    stream.ReadTimeout=2500;stream.WriteTimeout=2500;
                    var packet=new byte[query.Length+2];
                    // DNS over TCP prefixes the message with its length as two big-endian bytes.
                    packet[0]=(byte)(query.Length>>8);packet[1]=(byte)query.Length;Array.Copy(query,0,packet,2,query.Length);
                    stream.Write(packet,0,packet.Length);
                    // One stopwatch is shared by both reads, so the 3000 ms budget covers the
                    // length prefix and the body together.
                    var watch=Stopwatch.StartNew();
                    var lenBytes=ReadExact(stream,2,watch);
                    int length=(lenBytes[0]<<8)|lenBytes[1];
                    // 12 is the size of the DNS header, the smallest valid message.
                    if(length<12||length>16384)throw new IOException("طول پاسخ DNS نامعتبر است.");
                    return ReadExact(stream,length,watch);
                }
            }
        }

        private static byte[] ReadExact(Stream stream,int length,Stopwatch watch)
        {
            var data=new byte[length];int offset=0;
            while(offset<length)
            {
                // The deadline is checked only between reads; a single blocking Read is limited by
                // the 2500 ms ReadTimeout.
                if(watch.ElapsedMilliseconds>3000)throw new IOException("مهلت دریافت DNS پایان یافت.");
                int n=stream.Read(data,offset,length-offset);if(n==0)throw new IOException("پاسخ DNS ناقص است.");offset+=n;
            }
            return data;
        }
        internal static byte[] MakeQuery(string host,ushort id)
        {
            using(var s=new MemoryStream()){
                // Header: ID, flags 0x0100 (recursion desired), one question, and zero answer,
                // authority and additional counts.
                s.Write(new byte[]{(byte)(id>>8),(byte)id,1,0,0,1,0,0,0,0,0,0},0,12);
                foreach(var label in host.Split('.'))
                {var b=Encoding.ASCII.GetBytes(label);s.WriteByte((byte)b.Length);s.Write(b,0,b.Length);}
                // Root terminator, then QTYPE 1 (A) and QCLASS 1 (IN).
                s.Write(new byte[]{0,0,1,0,1},0,5);return s.ToArray();
            }
        }

        private static int U16(byte[] b,int p){if(p<0||p+2>b.Length)throw new IOException("پاسخ DNS ناقص است.");return (b[p]<<8)|b[p+1];}
        private static string Name(byte[] b,ref int position)
        {
            // after records the position just past the first compression pointer, which is where
            // the caller resumes reading, not the end of the jumped-to name.
            int p=position,after=-1,total=0;
            var labels=new List<string>();var seen=new HashSet<int>();
            for(;;)
            {
                // Each offset may be visited once, so a pointer loop fails instead of spinning;
                // the walk is also capped at 128 positions.
                if(p>=b.Length||!seen.Add(p)||seen.Count>128)throw new IOException("نام DNS نامعتبر است.");
                int n=b[p++];
                if(n==0){position=after<0?p:after;return string.Join(".",labels).ToLowerInvariant();}
                if((n&0xC0)==0xC0)
                {
                    if(p>=b.Length)throw new IOException("نام DNS ناقص است.");
                    if(after<0)after=p+1;
                    // The pointer takes 14 bits across two bytes: C0 0C jumps to offset 12, where
                    // the question name starts.
                    p=((n&0x3F)<<8)|b[p];
                    continue;
                }
                // A label may be at most 63 bytes and the whole name at most 255.
                if(n>63||p+n>b.Length||(total+=n+1)>255)throw new IOException("نام DNS نامعتبر است.");
                labels.Add(Encoding.ASCII.GetString(b,p,n));p+=n;
            }
        }
        internal static string[] Parse(byte[] b,string host,ushort id)
        {
            // Mask 0xFA00 keeps QR, opcode and TC, so the reply must be a response with standard
            // opcode, not truncated, and have exactly one question.
            if(b.Length<12||U16(b,0)!=id||(U16(b,2)&0xFA00)!=0x8000||U16(b,4)!=1)throw new IOException("پاسخ با درخواست DNS مطابقت ندارد.");
            // The low four bits are RCODE; any nonzero code is reported by its number.
            if((U16(b,2)&0x0F)!=0)throw new IOException("خطای DNS: "+(U16(b,2)&0x0F));
            // Only the answer count is read; authority and additional records are never examined.
            int records=U16(b,6),p=12;
            var qname=Name(b,ref p);
            // Name returns lowercase, so host must be lowercase without a trailing dot to match.
            if(qname!=host||U16(b,p)!=1||U16(b,p+2)!=1)throw new IOException("دامنه پاسخ DNS نادرست است.");
            p+=4;
            var aliases=new Dictionary<string,string>();var addresses=new Dictionary<string,List<string>>();
            if(records>256)throw new IOException("پاسخ DNS بیش از حد بزرگ است.");
            for(int i=0;i<records;i++)
            {
                // After the owner come type, class, a 4-byte TTL that is skipped, and RDLENGTH at
                // offset 8: 10 bytes in all.
                var owner=Name(b,ref p);int type=U16(b,p),cls=U16(b,p+2),len=U16(b,p+8);p+=10;
                if(p+len>b.Length)throw new IOException("رکورد DNS ناقص است.");
                // Only class IN type A records with exactly 4 bytes of data are kept.
                if(cls==1&&type==1&&len==4)
                {
                    List<string> l;if(!addresses.TryGetValue(owner,out l))addresses[owner]=l=new List<string>();
                    l.Add(new IPAddress(b.Skip(p).Take(4).ToArray()).ToString());
                }
                else if(cls==1&&type==5)
                {
                    int q=p;var c=Name(b,ref q);
                    // The CNAME data must be exactly one name, and an owner may have only one
                    // CNAME.
                    if(q!=p+len||aliases.ContainsKey(owner))throw new IOException("رکورد نام مستعار نامعتبر است.");
                    aliases[owner]=c;
                }
                p+=len;
            }
            var seen=new HashSet<string>();string cur=host;
            // Follows the alias chain starting at host; revisiting a name means a loop, and a
            // chain that ends on a name with no records yields an empty array.
            while(seen.Add(cur))
            {
                List<string> l;
                // A name that has both addresses and an alias is rejected as contradictory.
                if(addresses.TryGetValue(cur,out l)){if(aliases.ContainsKey(cur))throw new IOException("رکورد متناقض DNS.");return l.Distinct().ToArray();}
                string next;if(!aliases.TryGetValue(cur,out next))return new string[0];cur=next;
            }
            throw new IOException("حلقه نام مستعار DNS.");
        }
    }
    internal sealed class MilelixDnsAdapter
    {
        internal string Id,Name;internal int Index;internal string[] Manual=new string[0];
        /// <summary>
        /// An empty Manual list is shown as automatic DNS.
        /// </summary>
        public override string ToString(){return Name+"  |  "+(Manual.Length==0?"DNS خودکار":string.Join(", ",Manual));}
    }

    internal sealed class MilelixDnsSnapshot
    {
        internal string Kind;
        internal string AdapterId;
        internal string[] Before=new string[0],Applied=new string[0];
        internal byte[] HostsBefore,HostsApplied;
        internal bool HostsExisted;
        internal string ExpectedDnsAddress="203.0.113.27";
    }
}
