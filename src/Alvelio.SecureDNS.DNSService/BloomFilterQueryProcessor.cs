/*
 * Answers DNS queries by starting the upstream lookup for a single question and, in parallel,
 * testing the name and each of its parent domains against a bloom filter. A filter hit is
 * confirmed by resolving that domain with domainsuffix appended through a second client. A
 * confirmed block is a TXT record matching a regex or an A record with the blocked IP; it is
 * merged into the reply, and BlockedDns is raised. If the upstream answer has CNAME records, each
 * canonical name goes through the same check. Until both value monitors hold a value, every query
 * gets ServerFailure.
 */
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
        /// <summary>
        /// Read once when the type is initialised. It is appended to names sent to the second
        /// client and stripped from the records that come back, and question names that already end
        /// with it skip the bloom check.
        /// </summary>
        private static string domainsuffix = CommonAlvelioData.SecDNS.DomainSuffix;

        /// <summary>
        /// Both monitors are read on every query through CurrentValue with the LocalDNSTimeout, so
        /// a newer client configuration or filter takes effect on the next query.
        /// </summary>
        private readonly ValueMonitor<IDnsClientInfo> _clientMonitor;
        private ValueMonitor<IBloomFilter<string>> _filter;

        public event BlockedDnsEvent BlockedDns;

        public BloomFilterQueryProcessor(ValueMonitor<IDnsClientInfo> clientMonitor, ValueMonitor<IBloomFilter<string>> filter)
        {
            _clientMonitor = clientMonitor;
            _filter = filter;
        }

        /// <summary>
        /// Turns the incoming message into the response itself: the answer records are merged into
        /// it and its flags and return code are changed. Every failure path, including exceptions,
        /// ends in ServerFailure.
        /// </summary>
        public DnsMessageBase ProcessQuery(DnsMessageBase message, IPAddress clientaddress, ProtocolType protocoltype)
        {
            var stopWatch = Stopwatch.StartNew();
            // The null check only guards this logging block; the try block below still uses the
            // message.
            DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () =>
            {
                if (message==null)
                {
                    return;
                }
                if (message is DnsMessage)
                {
                    foreach (DnsQuestion question in ((DnsMessage)message).Questions)
                    {
                        log.DebugFormat("Got query for {0} - {1} - {2}", question.Name, question.RecordClass, question.RecordType);
                    }
                }
            });
            try
            {
                // Marked as a response before any branch so that every return path, failures
                // included, sends back a response rather than a query.
                message.IsQuery = false;
                if (!_clientMonitor.HasValue() || !_filter.HasValue())
                {
                    log.DebugFormat("Alvelio.Dns not running yet: " + _clientMonitor.HasValue() + " || " + _filter.HasValue());
                    message.ReturnCode = ReturnCode.ServerFailure;
                    return message;
                }
                var clientConfig = _clientMonitor.CurrentValue(CommonAlvelioData.SecDNS.LocalDNSTimeout);
                var ourDnsClient = clientConfig.DnsClient;
                var queryMessage = message as DnsMessage;
                // Only a DnsMessage with exactly one question is resolved; non-DnsMessage input or
                // a question count other than one falls through to the ServerFailure reply further
                // down.
                if (queryMessage != null && queryMessage.Questions.Count == 1)
                {
                    var sw = Stopwatch.StartNew();
                    var question = queryMessage.Questions[0];
                    var startLookupStopWatch = Stopwatch.StartNew();
                    // The upstream lookup is started through ClientLookupFactory before the bloom
                    // check, so both run at the same time. Its result is only collected further
                    // down and is not collected at all when a block is found.
                    var clientlookup = new AsyncLookup(question, ourDnsClient, ClientLookupFactory);
                    startLookupStopWatch.Stop();
                    DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey, () =>
                    {
                        if (startLookupStopWatch.Elapsed.TotalMilliseconds > 500)
                        {
                            log.DebugFormat("Start lookup took {0}", startLookupStopWatch.Elapsed);
                        }
                    });
                    DnsMessage answer = null;
                    // Names already in the secondary namespace (ending in domainsuffix) or ending
                    // in the client's own suffix are not checked. The EndsWith helper is used for
                    // the configurable suffix so that an empty or null suffix matches nothing.
                    if (!question.Name.EndsWith(domainsuffix) && 
                        !EndsWith(question.Name,clientConfig.Suffix))
                    {
                        var secDnsClient = clientConfig.SecDnsClient;
                        answer = CheckBloom(_filter.CurrentValue(CommonAlvelioData.SecDNS.LocalDNSTimeout), secDnsClient, question);
                        // Only a confirmed block answer replaces the upstream lookup. A non-null
                        // answer that fails IsBlockMessage is logged as an error, and the query
                        // then continues with the upstream answer.
                        if (answer != null && IsBlockMessage(answer))
                        {
                            sw.Stop();
                            DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () => log.DebugFormat("Bloom: {0} - {1}", DnsRecord2String(answer), sw.Elapsed));
                            return ProcessBlockMessage(answer, queryMessage, question);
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
                    // Waits for the upstream lookup that was started before the bloom check.
                    answer = clientlookup.Value();
                    if (answer != null)
                    {
                        var cnames = answer.AnswerRecords.OfType<CNameRecord>().ToList();
                        // A CNAME chain can point to a blocked domain even when the queried name
                        // is not blocked, so each canonical name is checked before the upstream
                        // answer is returned.
                        if (cnames.Any())
                        {
                            var secdnsclient = clientConfig.SecDnsClient;

                            var returnvalue = CNameRecursion(queryMessage, question, answer, cnames, secdnsclient);
                            DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () => log.DebugFormat("CNames {0}",DnsRecord2String(returnvalue)));
                            return returnvalue;
                        }
                        else
                        {
                            return MergeMessages(queryMessage, answer);
                        }
                    }
                    else
                    {
                        // A null upstream answer is only logged here and then falls through to the
                        // ServerFailure reply below.
                        DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () => log.WarnFormat("NullAnswer for {0}", question.Name));
                    }
                }
                if (queryMessage == null)
                {
                    log.Error("Got a null queryMega.. This is bad!");
                }
                else
                {
                    DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () =>
                    {
                        log.Error("8<======Got a bad query===========");
                        foreach (DnsQuestion question in queryMessage.Questions)
                        {
                            log.Error(question.Name);
                        }
                    });
                }
                // Reached for unsupported messages and for null upstream answers.
                message.ReturnCode = ReturnCode.ServerFailure;
                return message;
            }
            catch (Exception exception)
            {
                // Exceptions from the lookups, including those rethrown when a bloom task's Result
                // is read, end up here and are answered with ServerFailure.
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

        /// <summary>
        /// Either rule is enough to count as blocked: any TXT record whose text matches
        /// VerifyTxtRecordRegex, or any A record whose address equals BlockedIp.
        /// </summary>
        private static bool IsBlockMessage(DnsMessage a)
        {
            var txtrecords = a.AnswerRecords.OfType<TxtRecord>();
            var containsBlockText = txtrecords.Any(record => CommonAlvelioData.SecDNS.VerifyTxtRecordRegex.IsMatch(record.TextData));
            var blocked = a.AnswerRecords.OfType<ARecord>().Any(record => record.Address.Equals(CommonAlvelioData.SecDNS.BlockedIp));
            return containsBlockText || blocked;
        }

        /// <summary>
        /// Raises the event for the name the client asked for, then merges the block answer into
        /// the client's message.
        /// </summary>
        private DnsMessageBase ProcessBlockMessage(DnsMessage answer, DnsMessage queryMessage, DnsQuestion question)
        {
            OnBlockedDns(question.Name);
            return MergeMessages(queryMessage, answer);
        }

        /// <summary>
        /// Keeps only the given CNAME records in the answer and clears the recursion and
        /// authoritative flags on the outgoing message before merging.
        /// </summary>
        private DnsMessage ReplaceWithCNames(List<CNameRecord> cnames, DnsMessage queryMessage, DnsMessage answer)
        {
            DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () =>
            {
                log.InfoFormat("Dropping non-CNAME records: {0}", string.Join("\n", answer.AnswerRecords.Where(a => !cnames.Contains<DnsRecordBase>(a)).ToList()));
            });
            queryMessage.IsRecursionAllowed = false;
            queryMessage.IsRecursionDesired = false;
            queryMessage.IsAuthoritiveAnswer = false;
            answer.AnswerRecords = new List<DnsRecordBase>(cnames);
            return MergeMessages(queryMessage, answer);
        }

        /// <summary>
        /// Each canonical name is checked with the original question's record type and the CNAME's
        /// record class, one CheckBloom call after another. The first blocking answer in CNAME
        /// order is returned, and the event is raised for the original question name. If no answer
        /// blocks, the upstream answer is merged unchanged.
        /// </summary>
        DnsMessage CNameRecursion(DnsMessage queryMessage, DnsQuestion question, DnsMessage answer, List<CNameRecord> cnames, OurDnsClient secdnsclient)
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
                return MergeMessages(queryMessage, blockedlink);
            }
            return MergeMessages(queryMessage, answer);
        }

        /// <summary>
        /// Appends the answer's records after any records the message already holds, clears the
        /// additional and authority sections, and copies the return code. A null answer gives
        /// ServerFailure and leaves the answer records untouched.
        /// </summary>
        private DnsMessage MergeMessages(DnsMessage queryMessage, DnsMessage answer)
        {
            if (answer != null)
            {
                foreach (var answerRecord in answer.AnswerRecords)
                {
                    queryMessage.AnswerRecords.Add(answerRecord);
                }
                queryMessage.AdditionalRecords.Clear();
                queryMessage.AuthorityRecords.Clear();
                queryMessage.ReturnCode = answer.ReturnCode;
            }
            else
            {
                queryMessage.ReturnCode = ReturnCode.ServerFailure;
            }
            return queryMessage;
        }

        /// <summary>
        /// string.EndsWith returns true for an empty value, so without this guard an unset suffix
        /// would exclude every name from the bloom check.
        /// </summary>
        static bool EndsWith(string str, string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;
            return str.EndsWith(value);
        }

        /// <summary>
        /// Hands a bloom lookup task to the WithExceptionHandling extension with the default
        /// exception logger and a callback that logs the task status.
        /// </summary>
        static void mustHandleTask(Task<DnsMessage> secdnsTask)
        {
            secdnsTask.WithExceptionHandling(log.DefaultExceptionLogger(),
                _ => log.DebugFormat("SecDNSTask status: {0}", _));
        }

        /// <summary>
        /// Any non-null reply whose return code is not NameError counts as a positive, including a
        /// ServerFailure reply. The record names in a positive reply are renamed by Replace, and
        /// null is returned for a negative.
        /// </summary>
        private static DnsMessage TestBloom(string domain, RecordType type, RecordClass rClass, IDnsClient ourDnsClient)
        {
            var stopWatch = Stopwatch.StartNew();
            DnsMessage ourAnswer = null;
            try
            {
                // For example, a filter hit on "example.com" is resolved as "example.com" followed
                // by domainsuffix, and the answer records come back under that longer name.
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
            // The $ anchor removes only a trailing occurrence, so an answer record for
            // "example.com" plus the suffix becomes "example.com" again. The suffix is used as a
            // regular expression pattern, so its characters keep their regex meaning.
            record.Name = Regex.Replace(record.Name, domainsuffix + '$',"");
        }

        /// <summary>
        /// Builds a one-line summary for logging: questions, return code, answer and additional
        /// records, then the message flags that are set. A null message gives "No record".
        /// </summary>
        public static string DnsRecord2String(DnsMessage msg)
        {
            if (msg == null)
            {
                return "No record";
            }
            var returnvalue = "Questions: "+string.Join(", ",msg.Questions.Select(a => string.Format("{0}:{1}:{2}",a.Name,a.RecordClass,a.RecordType)));
            returnvalue += "; ReturnCode: " + msg.ReturnCode;
            returnvalue += "; AnswerRecords(" + string.Join("; ", msg.AnswerRecords.Select(Record2String)) + ")";
            returnvalue += "; AdditionalRecords(";
            returnvalue += string.Join(";", msg.AdditionalRecords.Select(Record2String));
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

        /// <summary>
        /// Formats a record as name:TTL:class:type: followed by the data of the known record types;
        /// any other type gets "Unhandled Record".
        /// </summary>
        private static string Record2String(DnsRecordBase a)
        {
            var returnvalue = a.Name + ":" + a.TimeToLive + ":" + a.RecordClass + ":" + a.RecordType + ":";
            if (a is ARecord)
            {
                returnvalue += ((ARecord)a).Address;
            }
            else if (a is AaaaRecord)
            {
                returnvalue += ((AaaaRecord)a).Address;
            }
            else if (a is CNameRecord)
            {
                returnvalue += ((CNameRecord)a).CanonicalName;
            }
            else if (a is TxtRecord)
            {
                returnvalue += ((TxtRecord)a).TextData;
            }
            else if (a is MxRecord)
            {
                returnvalue += ((MxRecord)a).ExchangeDomainName;
            }
            else if (a is NsRecord)
            {
                returnvalue += ((NsRecord)a).NameServer;
            }
            else if (a is PtrRecord)
            {
                returnvalue += ((PtrRecord)a).PointerDomainName;
            }
            else if (a is SoaRecord)
            {
                var record = (SoaRecord)a;
                returnvalue += record.MasterName + ":" + record.ResponsibleName + ":" + record.SerialNumber;
            }
            else if (a is AfsdbRecord)
            {
                var record = (AfsdbRecord)a;
                returnvalue += record.Hostname + ":" + record.SubType;
            }
            else if (a is OptRecord)
            {
                var record = (OptRecord)a;
                returnvalue += record.Options;
            }
            else
            {
                returnvalue += "Unhandled Record";
            }
            return returnvalue;
        }

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null check
        /// and the call cannot cause a null invocation.
        /// </summary>
        private void OnBlockedDns(string host)
        {
            log.InfoFormat("{0} is blocked!", host);
            var handler = BlockedDns;
            if (handler != null) handler(this, new BlockedDnsEventArgs(host));
        }

        #region Bloom

        /// <summary>
        /// Virtual, so a subclass can replace how the upstream lookup task is created; here
        /// client.Resolve runs on a thread-pool task.
        /// </summary>
        public virtual Task<DnsMessage> ClientLookupFactory(OurDnsClient client, string name, RecordType type, RecordClass rClass)
        {
            return Task.Factory.StartNew(() => client.Resolve(name, type, rClass));
        }

        /// <summary>
        /// Tests every dot-separated suffix of the name, from the full name down to the last label.
        /// For "a.b.example.com" it tests "a.b.example.com", "b.example.com", "example.com" and
        /// "com". Each filter hit starts its own TestBloom task. It returns a non-null confirmation
        /// or null, and null when nothing hits.
        /// </summary>
        public static DnsMessage CheckBloom(IBloomFilter<string> filter, IDnsClient client,
                    DnsQuestion question)
        {
            DnsMessage blockedMessage = null;
            var secDnsTasks = new List<Task<DnsMessage>>();
            var subDomains = question.Name.Split('.');
            for (int i = 0; i < subDomains.Length; i++)
            {
                // string.Join with a start index and a count takes the labels from position i to
                // the end.
                var dom = string.Join(".", subDomains, i, subDomains.Length - i);
                if (filter.Test(dom))
                {
                    //domain hit
                    DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DnsVerboseDebugKey, () => log.DebugFormat("Got bloom hit for {0} with {1}", question.Name, dom));
                    // dom is declared inside the loop, so each task captures its own subdomain
                    // rather than a shared loop variable.
                    var secdnsTask = Task<DnsMessage>.Factory.StartNew(() => TestBloom(dom, question.RecordType, question.RecordClass, client));
                    mustHandleTask(secdnsTask);
                    secDnsTasks.Add(secdnsTask);
                }
            }
            if (secDnsTasks.Any())
            {
                // Reading Result blocks until that lookup finishes and rethrows any exception it
                // raised. The query is enumerated again by Any and First, so the Results are read
                // again on each pass.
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
