/*
 * Tests the DNS probe and the hosts-file repair against hand-built DNS packets and a local UDP
 * responder. Question builds a real query, and Answer turns that query into a reply by changing
 * header bytes and appending records built by A or Cname. Each record's owner name is either a
 * compression pointer back to the question or a name encoded by Name. The scan test starts the
 * responder thread before Scan, and the thread answers one query per probed host. The hosts test
 * points the static file paths into a temporary folder and puts them back in finally, so later
 * tests see the original paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PrilaVia.Tests
{
    public class DnsTests
    {
        const string Resolver = "127.0.0.77";
        const string Host = "support-portal.example";

        static byte[] Question(string host, ushort id) { return MilelixDnsProbe.MakeQuery(host, id); }

        /// <summary>An answer to query: the question, then the given records (each already encoded).</summary>
        static byte[] Answer(byte[] query, params byte[][] records)
        {
            // Copying the query keeps its ID and question section, so the reply matches the
            // question that was asked.
            List<byte> b = new List<byte>(query);
            // Flags 0x8180 mark a standard response with recursion desired and available and no
            // error code.
            b[2] = 0x81; b[3] = 0x80;
            // Byte 7 is the low byte of the answer count, so at most 255 records fit; the high
            // byte stays as it was in the query.
            b[7] = (byte)records.Length;
            foreach (byte[] r in records) b.AddRange(r);
            return b.ToArray();
        }

        static byte[] A(byte[] owner, byte a, byte b, byte c, byte d)
        {
            // The fixed record tail is type 1 (A), class 1 (IN), TTL 60 seconds and data length 4,
            // followed by the four address bytes.
            return owner.Concat(new byte[] { 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, a, b, c, d }).ToArray();
        }

        static byte[] Cname(byte[] owner, byte[] target)
        {
            // Type 5 is CNAME, and the length byte holds the encoded target's size, so a target
            // must fit in one byte's count.
            return owner.Concat(new byte[] { 0, 5, 0, 1, 0, 0, 0, 60, 0, (byte)target.Length }).Concat(target).ToArray();
        }

        /// <summary>
        /// A compression pointer to offset 12, where the question name begins right after the
        /// 12-byte header.
        /// </summary>
        static readonly byte[] AtQuestion = { 0xC0, 0x0C };
        /// <summary>
        /// Each dot-separated label becomes a length byte followed by its ASCII bytes, and a zero
        /// byte ends the name; edge.example becomes 4 edge 7 example 0, which is 14 bytes.
        /// </summary>
        static byte[] Name(string n) { return n.Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(System.Text.Encoding.ASCII.GetBytes(l))).Concat(new byte[] { 0 }).ToArray(); }

        [Fact]
        public void ScanAsksEachResolverAndNamesTheOnesThatAnswerRight()
        {
            using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Parse(Resolver), 53)))
            using (new TestSettings("expected-dns-address = 127.0.0.1\nresolvers = " + Resolver + "\n"))
            {
                // A background thread cannot keep the test process alive if Receive blocks. The
                // empty catch absorbs the error Receive throws once the client is disposed.
                Thread responder = new Thread(() =>
                {
                    try
                    {
                        for (int i = 0; i < MilelixDnsProbe.Hosts.Length; i++)
                        {
                            IPEndPoint from = null;
                            byte[] q = server.Receive(ref from);
                            byte[] a = Answer(q, A(AtQuestion, 127, 0, 0, 1));
                            server.Send(a, a.Length, from);
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true };
                responder.Start();
                MilelixDnsScan scan = MilelixDnsProbe.Scan();
                Assert.Equal(MilelixDnsProbe.Hosts.Length, scan.ResolverAnswers.Length);
                Assert.All(scan.ResolverAnswers, a => Assert.Equal(new[] { "127.0.0.1" }, a.Addresses));
                // The resolver counts as working because every answer it gave equals the expected
                // address.
                Assert.Equal(new[] { Resolver }, scan.WorkingServers);
                Assert.Contains(Host + " @ " + Resolver + ": 127.0.0.1", scan.Describe());
            }
        }

        [Fact]
        public void HostsChangeIsRecordedAndRestoredExactly()
        {
            using (TempFolder t = new TempFolder())
            using (new TestSettings("expected-dns-address = 127.0.0.9\n"))
            {
                string hosts = MilelixDnsRepair.HostsPath, snapshot = MilelixDnsRepair.SnapshotPath;
                // The starting hosts file maps a subdomain to another address, so the test can
                // check that the repair drops that line.
                MilelixDnsRepair.HostsPath = t.File("hosts", "127.0.0.1 localhost\r\n10.0.0.1 api.support-portal.example\r\n");
                MilelixDnsRepair.SnapshotPath = Path.Combine(t.Path, "snapshot.txt");
                try
                {
                    byte[] before = File.ReadAllBytes(MilelixDnsRepair.HostsPath);
                    // Writing records a snapshot of the hosts file first, and HasBackup then
                    // reports that snapshot.
                    MilelixDnsRepair.WriteHosts(s => { });
                    Assert.True(MilelixDnsRepair.HasBackup);
                    string written = File.ReadAllText(MilelixDnsRepair.HostsPath);
                    Assert.DoesNotContain("10.0.0.1", written);
                    Assert.Contains("127.0.0.9 " + Host, written);
                    // A second write is refused while a snapshot exists, so the snapshot of the
                    // untouched file is not overwritten.
                    Assert.Throws<InvalidOperationException>(() => MilelixDnsRepair.WriteHosts(s => { }));
                    MilelixDnsRepair.Restore(s => { });
                    // Comparing bytes shows that restoring also brings back the original CRLF line
                    // endings.
                    Assert.Equal(before, File.ReadAllBytes(MilelixDnsRepair.HostsPath));
                    Assert.False(MilelixDnsRepair.HasBackup);
                }
                finally { MilelixDnsRepair.HostsPath = hosts; MilelixDnsRepair.SnapshotPath = snapshot; }
            }
        }

        [Fact]
        public void ParseFollowsAnAliasChain()
        {
            byte[] q = Question(Host, 7);
            byte[] edge = Name("edge.example");
            // The answer holds a CNAME from the question name to edge.example and an A record for
            // edge.example, so Parse has to follow the alias to reach the address.
            byte[] a = Answer(q, Cname(AtQuestion, edge), A(edge, 203, 0, 113, 27));
            Assert.Equal(new[] { "203.0.113.27" }, MilelixDnsProbe.Parse(a, Host, 7));
        }

        [Fact]
        public void ParseRejectsLoopsWrongIdsAndTruncatedRecords()
        {
            byte[] q = Question(Host, 7);
            byte[] other = Name("x.example");
            // Each alias points at the other.
            byte[] loop = Answer(q, Cname(AtQuestion, other), Cname(other, AtQuestion));
            Assert.Throws<IOException>(() => MilelixDnsProbe.Parse(loop, Host, 7));
            byte[] good = Answer(q, A(AtQuestion, 1, 2, 3, 4));
            // The answer is valid, but the expected ID is 8 while the reply carries 7.
            Assert.Throws<IOException>(() => MilelixDnsProbe.Parse(good, Host, 8));
            // Dropping two bytes cuts the A record's data short of its declared length of 4.
            Assert.Throws<IOException>(() => MilelixDnsProbe.Parse(good.Take(good.Length - 2).ToArray(), Host, 7));
            // A name pointer that points at itself.
            byte[] self = q.Concat(new byte[] { 0xC0, (byte)q.Length }).ToArray();
            // The pointer is appended at offset q.Length and its offset byte is also q.Length, so
            // it points at itself. Setting bytes 2, 3 and 7 marks the packet as a response with
            // one answer.
            self[7] = 1; self[2] = 0x81; self[3] = 0x80;
            Assert.Throws<IOException>(() => MilelixDnsProbe.Parse(self, Host, 7));
        }
    }
}
