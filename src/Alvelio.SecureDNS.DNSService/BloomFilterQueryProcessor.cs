using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using Csis.Utilities;
using Csis.Utilities.Configuration.DebugFlags;
using log4net;
using CommonAlvelioData = Csis.Utilities.CommonAlvelioData;

namespace Alvelio.SecureDNS.DNSService
{
    public class BloomFilterQueryProcessor : IQueryProcessor
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BloomFilterQueryProcessor));
        private static string domainsuffix = CommonAlvelioData.SecDNS.DomainSuffix;

        private readonly ValueMonitor<IDnsClientInfo> _clientMonitor;
        private ValueMonitor<IBloomFilter<string>> _filter;

        public event BlockedDnsEvent BlockedDns;

        public BloomFilterQueryProcessor(ValueMonitor<IDnsClientInfo> clientMonitor, ValueMonitor<IBloomFilter<string>> filter)
        {
            _clientMonitor = clientMonitor;
            _filter = filter;
        }

        public DnsMessageBase ProcessQuery(DnsMessageBase message, IPAddress clientaddress, ProtocolType protocoltype)
        {
            var stopWatch = Stopwatch.StartNew();
            DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () =>
            {
                if (message==null)
                {
                    return;
                }
                if (message is DnsMessage)
                {
                    foreach (DnsQuestion DnsQuestion in ((DnsMessage)message).Questions)
                    {
                        log.DebugFormat("Got query for {0} - {1} - {2}", DnsQuestion.Name, DnsQuestion.RecordClass, DnsQuestion.RecordType);
                    }
                }
            });
            try
            {
                message.IsQuery = false;
                if (!_clientMonitor.HasValue() || !_filter.HasValue())
                {
                    log.DebugFormat("Alvelio.Dns not running yet: " + _clientMonitor.HasValue() + " || " + _filter.HasValue(), new object[0]);
                    message.ReturnCode = ReturnCode.ServerFailure;
                    return message;
                }
                var clientConfig = _clientMonitor.CurrentValue(CommonAlvelioData.SecDNS.LocalDNSTimeout);
                var ourDnsClient = clientConfig.DnsClient;
                var queryMega = message as DnsMessage;
                if (queryMega != null && queryMega.Questions.Count == 1)
                {
                    var sw = Stopwatch.StartNew();
                    var question = queryMega.Questions[0];
                    var sw2 = Stopwatch.StartNew();
                    var clientlookup = new AsyncLookup(question, ourDnsClient, ClientLookupFactory);
                    sw2.Stop();
                    DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey, () =>
                    {
                        if (sw2.Elapsed.TotalMilliseconds > 500)
                        {
                            log.DebugFormat("Start lookup took {0}", sw2.Elapsed);
                        }
                    });
                    DnsMessage answer = null;
                    if (!question.Name.EndsWith(domainsuffix) && 
                        !StringExtension_EndsWith(question.Name,clientConfig.Suffix))
                    {
                        var secDnsClient = clientConfig.SecDnsClient;
                        answer = CheckBloom(_filter.CurrentValue(CommonAlvelioData.SecDNS.LocalDNSTimeout), secDnsClient, question);
                        if (answer != null && IsBlockMessage(answer))
                        {
                            sw.Stop();
                            DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () => log.DebugFormat("Bloom: {0} - {1}", DnsRecord2String(answer), sw.Elapsed));
                            return ProcessBlockMessage(answer, queryMega, question);
                        }
                        else if (answer != null && !IsBlockMessage(answer))
                        {
                            log.ErrorFormat("Bloom positive result seemed to go wrong? {0}", DnsRecord2String(answer));
                        }
                        else
                        {
                            DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey, () => log.DebugFormat("Bloom: {0}", sw.Elapsed));
                        }
                    }
                    else
                    {
                        DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () => log.DebugFormat("Skipping checks for {0}", question.Name));
                    }
                    answer = clientlookup.Value();
                    if (answer != null)
                    {
                        var cnames = answer.AnswerRecords.OfType<CNameRecord>().ToList();
                        if (cnames.Any())
                        {
                            var secdnsclient = clientConfig.SecDnsClient;

                            var returnvalue = CNameRecursion(queryMega, question, answer, cnames, secdnsclient);
                            DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () => log.DebugFormat("CNames {0}",DnsRecord2String(returnvalue)));
                            return returnvalue;
                        }
                        else
                        {
                            return MergeMessages(queryMega, answer);
                        }
                    }
                    else
                    {
                        DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () => log.WarnFormat("NullAnswer for {0}", question.Name));
                    }
                }
                if (queryMega == null)
                {
                    log.Error("Got a null queryMega.. This is bad!");
                }
                else
                {
                    DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () =>
                    {
                        log.Error("8<======Got a bad query===========");
                        foreach (DnsQuestion question in queryMega.Questions)
                        {
                            log.Error(question.Name);
                        }
                    });
                }
                message.ReturnCode = ReturnCode.ServerFailure;
                return message;
            }
            catch (Exception exception)
            {
                log.Error("Unhandled error when processing " + message, exception);
                message.ReturnCode = ReturnCode.ServerFailure;
                return message;
            }
            finally
            {
                stopWatch.Stop();
                DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey, () => log.DebugFormat("Process query took: {0}", stopWatch.Elapsed));
            }
        }

        private static bool IsBlockMessage(DnsMessage a)
        {
            var txtrecords = a.AnswerRecords.OfType<TxtRecord>();
            var containsBlockText = txtrecords.Any(a1 => CommonAlvelioData.SecDNS.VerifyTxtRecordRegex.IsMatch(a1.TextData));
            var blocked = a.AnswerRecords.OfType<ARecord>().Any(a2 => a2.Address.Equals(CommonAlvelioData.SecDNS.BlockedIp));
            return containsBlockText || blocked;
        }

        private DnsMessageBase ProcessBlockMessage(DnsMessage answer, DnsMessage queryMega, DnsQuestion question)
        {
            OnBlockedDns(question.Name);
            return MergeMessages(queryMega, answer);
        }

        private DnsMessage ReplaceWithCNames(List<CNameRecord> cnames, DnsMessage queryMega, DnsMessage answer)
        {
            DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () =>
            {
                log.InfoFormat("Dropping non-CNAME records: {0}", string.Join("\n", answer.AnswerRecords.Where(a => !cnames.Contains<DnsRecordBase>(a)).ToList()));
            });
            queryMega.IsRecursionAllowed = false;
            queryMega.IsRecursionDesired = false;
            queryMega.IsAuthoritiveAnswer = false;
            answer.AnswerRecords = new List<DnsRecordBase>(cnames);
            return MergeMessages(queryMega, answer);
        }

        DnsMessage CNameRecursion(DnsMessage queryMega, DnsQuestion question, DnsMessage answer, List<CNameRecord> cnames, OurDnsClient secdnsclient)
        {
            var newAnswers = cnames.Select(cname => CheckBloom(_filter.CurrentValue(CommonAlvelioData.SecDNS.LocalDNSTimeout), secdnsclient, new DnsQuestion(cname.CanonicalName, question.RecordType, cname.RecordClass))).ToList();
            if (newAnswers.Any(a => a != null && IsBlockMessage(a)))
            {
                DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () =>
                {
                    log.InfoFormat("Cname answers: {0}", string.Join("\n", newAnswers.Where(a => a != null).Select(DnsRecord2String)));
                });
                var blockedlink = newAnswers.First(a => a != null && IsBlockMessage(a));
                OnBlockedDns(question.Name);
                return MergeMessages(queryMega, blockedlink);
            }
            return MergeMessages(queryMega, answer);
        }

        private DnsMessage MergeMessages(DnsMessage queryMega, DnsMessage answer)
        {
            if (answer != null)
            {
                foreach (var answerRecord in answer.AnswerRecords)
                {
                    queryMega.AnswerRecords.Add(answerRecord);
                }
                queryMega.AdditionalRecords.Clear();
                queryMega.AuthorityRecords.Clear();
                queryMega.ReturnCode = answer.ReturnCode;
            }
            else
            {
                queryMega.ReturnCode = ReturnCode.ServerFailure;
            }
            return queryMega;
        }

        static bool StringExtension_EndsWith(string str, string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;
            return str.EndsWith(value);
        }

        static void mustHandleTask(Task<DnsMessage> secdnsTask)
        {
            secdnsTask.WithExceptionHandling(Csis.Utilities.Extensions.DefaultExceptionLogger(log),
                _ => log.DebugFormat("SecDNSTask status: {0}", _));
        }

        private static DnsMessage TestBloom(string domain, RecordType type, RecordClass rClass, IDnsClient ourDnsClient)
        {
            var stopWatch = Stopwatch.StartNew();
            DnsMessage ourAnswer = null;
            try
            {
                ourAnswer = ourDnsClient.Resolve(domain + domainsuffix, type, rClass);
                if (ourAnswer != null && !ourAnswer.ReturnCode.Equals(ReturnCode.NameError))                    
                {
                    DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () => log.InfoFormat("BF positive: {0} - {1}", domain, DnsRecord2String(ourAnswer)));
                    foreach (DnsRecordBase record in ourAnswer.AnswerRecords)
                    {
                        Replace(record);
                    }
                    return ourAnswer;
                }
                return null;
            }
            finally
            {
                stopWatch.Stop();
                DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey, () => log.DebugFormat("{0} took {1}", domain+domainsuffix, DnsRecord2String(ourAnswer), stopWatch.Elapsed));
            }
        }

        private static void Replace(DnsRecordBase record)
        {
            record.Name = Regex.Replace(record.Name, domainsuffix + '$',"");
        }

        public static string DnsRecord2String(DnsMessage msg)
        {
            if (msg == null)
            {
                return "No record";
            }
            var returnvalue = "Questions: "+string.Join(", ",msg.Questions.Select(a => string.Format("{0}:{1}:{2}",a.Name,a.RecordClass,a.RecordType)));
            returnvalue += "; ReturnCode: " + msg.ReturnCode;
            returnvalue += "; AnswerRecords(" + string.Join("; ", msg.AnswerRecords.Select(Temp)) + ")";
            returnvalue += "; AdditionalRecords(";
            returnvalue += string.Join(";", msg.AdditionalRecords.Select(Temp));
            returnvalue += ")";
            returnvalue += "; Message info: ";
            returnvalue += msg.IsQuery ? "QUERY;" : "";
            returnvalue += msg.IsAuthoritiveAnswer ? "AUTH_ANS;" : "";
            returnvalue += msg.IsTruncated ? "TRUNCATED;" : "";
            returnvalue += msg.IsRecursionDesired ? "RECURSION_DES ;" : "";
            returnvalue += msg.IsRecursionAllowed ? "RECURSION_ALLOW ;" : "";
            returnvalue += ";";
            return returnvalue;
        }

        private static string Temp(DnsRecordBase a)
        {
            var sb2 = a.Name + ":" + a.TimeToLive + ":" + a.RecordClass + ":" + a.RecordType + ":";
            if (a is ARecord)
            {
                sb2 += ((ARecord)a).Address;
            }
            else if (a is AaaaRecord)
            {
                sb2 += ((AaaaRecord)a).Address;
            }
            else if (a is CNameRecord)
            {
                sb2 += (((CNameRecord)a).CanonicalName);
            }
            else if (a is TxtRecord)
            {
                sb2 += (((TxtRecord)a).TextData);
            }
            else if (a is MxRecord)
            {
                sb2 += (((MxRecord)a).ExchangeDomainName);
            }
            else if (a is NsRecord)
            {
                sb2 += (((NsRecord)a).NameServer);
            }
            else if (a is PtrRecord)
            {
                sb2 += (((PtrRecord)a).PointerDomainName);
            }
            else if (a is SoaRecord)
            {
                var record = (SoaRecord)a;
                sb2 += (record.MasterName + ":" + record.ResponsibleName + ":" + record.SerialNumber);
            }
            else if (a is AfsdbRecord)
            {
                var record = (AfsdbRecord)a;
                sb2 += (record.Hostname + ":" + record.SubType);
            }
            else if (a is OptRecord)
            {
                var record = (OptRecord)a;
                sb2 += (record.Options);
            }
            else
            {
                sb2 += ("Unhandled Record");
            }
            return sb2;
        }

        private void OnBlockedDns(string host)
        {
            log.InfoFormat("{0} is blocked!", host);
            var handler = BlockedDns;
            if (handler != null) handler(this, new BlockedDnsEventArgs(host));
        }

        #region Bloom

        public virtual Task<DnsMessage> ClientLookupFactory(OurDnsClient client, string name, RecordType type, RecordClass rClass)
        {
            return Task.Factory.StartNew(() =>
            {
                var resolveResult = client.Resolve(name, type, rClass);
                return resolveResult;
            });
        }

        public static DnsMessage CheckBloom(IBloomFilter<string> filter, IDnsClient client,
                    DnsQuestion question)
        {
            DnsMessage blockedMessage = null;
            var secDnsTasks = new List<Task<DnsMessage>>();
            var subDomains = question.Name.Split('.');
            for (int i = 0; i < subDomains.Length; i++)
            {
                var dom = string.Join(".", subDomains, i, subDomains.Length - i);
                if (filter.Test(dom))
                {
                    //domain hit
                    DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () => log.DebugFormat("Got bloom hit for {0} with {1}", question.Name, dom));
                    var secdnsTask = Task<DnsMessage>.Factory.StartNew(() => TestBloom(dom, question.RecordType, question.RecordClass, client));
                    mustHandleTask(secdnsTask);
                    secDnsTasks.Add(secdnsTask);
                }
            }
            if (secDnsTasks.Any())
            {
                IEnumerable<DnsMessage> secdnsresult = secDnsTasks.AsParallel().Select(s => s.Result).Where(a => a != null);
                if (secdnsresult.Any())
                {
                    blockedMessage = secdnsresult.First();
                }
            }
            return blockedMessage;
        }
        #endregion Bloom
    }
}
