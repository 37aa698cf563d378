/*
 * Issues single-use tickets that carry a BaseUser and redeems each of them once, keeping pending
 * tickets in a concurrent dictionary keyed by ticket id. CreateTicket stores a ticket from the
 * generator, raises the Tickets performance counter and starts a one-minute one-shot timer.
 * ConsumeTicket removes and returns a ticket. Only the first of ConsumeTicket or the timer to
 * remove the entry lowers the counter, so the counter follows the number of stored tickets.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using Autofac.Features.OwnedInstances;
using ModuleBase;
using Proxy.Exceptions;
using Proxy.Localization;
using Proxy.Monitoring;
using Proxy.Util;
using Garvovex.Sense.Common.Timers;
using Garvovex.Sense.Logging;

namespace Proxy.SessionEstablishment.Authentication
{
    public class TicketValidator : ITicketValidator
    {
        private readonly IQSLog _auditLog;
        /// <summary>
        /// Holds pending tickets; an entry leaves only through ConsumeTicket or the expiry timer.
        /// </summary>
        private readonly ConcurrentDictionary<string, Ticket> _tickets = new ConcurrentDictionary<string, Ticket>();
        private readonly IPerformanceInfo _performanceInfo;
        private readonly Func<WrappedTimerParameters, Owned<IWrappedTimer>> _wrappedTimerFactory;
        private readonly ITicketGenerator _ticketGenerator;
        /// <summary>
        /// Lifetime of an unconsumed ticket, which the audit messages also quote.
        /// </summary>
        public const int TICKET_VALID_MINUTES = 1;

        public TicketValidator(ITicketGenerator ticketGenerator, IQSLogManager logManager, IPerformanceInfo performanceInfo,
            Func<WrappedTimerParameters, Owned<IWrappedTimer>> wrappedTimerFactory)
        {
            if (ticketGenerator == null) throw new ArgumentNullException(nameof(ticketGenerator));
            if (logManager == null) throw new ArgumentNullException(nameof(logManager));
            if (performanceInfo == null) throw new ArgumentNullException(nameof(performanceInfo));
            if (wrappedTimerFactory == null) throw new ArgumentNullException(nameof(wrappedTimerFactory));

            _ticketGenerator = ticketGenerator;
            _performanceInfo = performanceInfo;
            _wrappedTimerFactory = wrappedTimerFactory;
            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
        }

        public Ticket CreateTicket(BaseUser user)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));

            var ticketId = _ticketGenerator.NextTicket();
            var ticket = new Ticket {Id = ticketId, User = user};

            string message;

            // An id from the generator that is already pending is refused with an
            // AuthenticationHandlerException carrying 500, and then no counter change or timer
            // follows.
            if (!_tickets.TryAdd(ticketId, ticket))
            {
                throw new AuthenticationHandlerException(() => QPS.proxy_sessionestablishment_authentication_duplicate_ticket, 500);
            }

            _performanceInfo.IncrementCounter(ProxyPerformanceCounter.Tickets);

            // Declared before the factory call so the callback can capture the variable and
            // dispose its own timer once it has run.
            Owned<IWrappedTimer> timer = null;
            timer = _wrappedTimerFactory(
                new WrappedTimerParameters(
                    timeSpan: TimeSpan.FromMinutes(TICKET_VALID_MINUTES),
                    period: TimeSpan.FromMilliseconds(-1),
                    action: () =>
                    {
                        try
                        {
                            Ticket cleanTicket;
                            // Fails when ConsumeTicket already took the ticket; then neither the
                            // counter nor the audit log changes, but the timer is still disposed.
                            if (_tickets.TryRemove(ticketId, out cleanTicket))
                            {
                                message = string.Format(CultureInfo.InvariantCulture,
                                    "Command=CreateTicket;Result=0;Description=Success (Ticket {0} expired after {1} minute(s))",
                                    cleanTicket.Id, TICKET_VALID_MINUTES);
                                _performanceInfo.DecrementCounter(ProxyPerformanceCounter.Tickets);
                                _auditLog.InfoFormat(new AuditLogData(null, cleanTicket, null, null), "Ticket {0} expired after {1} minute(s)", cleanTicket.Id,
                                    TICKET_VALID_MINUTES);
                            }

                            timer.Dispose();
                        }
                        catch
                        {
                            // Failed to remove ticket
                            // At least we tried.
                        }
                    }
                )
            );

            message = string.Format(CultureInfo.InvariantCulture,
                "Command=CreateTicket;Result=0;Description=Success (Issued ticket {0} for user, valid for {1} minute(s))", ticketId,
                TICKET_VALID_MINUTES);
            // The audit entry is written after the ticket is already stored, counted and timed.
            _auditLog.InfoFormat(new AuditLogData(null, ticket, null, null), "Issued ticket '{0}' for user, valid for {1} minute(s)", ticketId, TICKET_VALID_MINUTES);

            return ticket;
        }

        /// <summary>
        /// Redeems a ticket once. TryRemove takes the entry atomically, so two calls with the same
        /// id cannot both get it. Returns null for a null or empty id, for an unknown id, and for
        /// an expired or already used ticket.
        /// </summary>
        public Ticket ConsumeTicket(string ticketId)
        {
            if (string.IsNullOrEmpty(ticketId))
            {
                return null;
            }

            Ticket ticket;
            var ticketFound = _tickets.TryRemove(ticketId, out ticket);

            if (ticketFound)
            {
                // Lowers the counter here instead of in the timer, which then finds nothing to
                // remove, so each ticket is subtracted once.
                _performanceInfo.DecrementCounter(ProxyPerformanceCounter.Tickets);
                return ticket;
            }

            return null;
        }
        private static readonly Type _declaringType = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;
    }
}
