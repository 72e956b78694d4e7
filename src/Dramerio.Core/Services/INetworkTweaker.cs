/*
 * Contract for applying and resetting TCP and registry network optimizations. Its default members
 * let implementations omit the confirmation-flag overloads and the shutdown or update preparation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dramerio.Core.Models;

namespace Dramerio.Core.Services
{
    public interface INetworkTweaker
    {
        bool HasActiveOptimizations { get; }
        Task ApplyTcpOptimizationsAsync();
        Task<ProfileExecutionReport> ApplyProfileAsync(List<TweakOperation> operations);
        /// <summary>
        /// These default overloads drop networkInterruptionConfirmed and call the plain version, so
        /// an implementation that does not override them ignores the flag.
        /// </summary>
        Task<ProfileExecutionReport> ApplyProfileAsync(List<TweakOperation> operations, bool networkInterruptionConfirmed)
            => ApplyProfileAsync(operations);
        Task<ResetExecutionReport> ResetTcpOptimizationsAsync();
        Task<ResetExecutionReport> ResetTcpOptimizationsAsync(bool networkInterruptionConfirmed)
            => ResetTcpOptimizationsAsync();
        Task ApplyRegistryTweaksAsync();
        Task<bool> PrepareForShutdownAsync() => Task.FromResult(false);
        Task<bool> PrepareForShutdownAsync(bool networkInterruptionConfirmed)
            => PrepareForShutdownAsync();
        /// <summary>
        /// The default returns false without ever calling scheduleUpdate.
        /// </summary>
        Task<bool> PrepareForUpdateAsync(Func<bool> scheduleUpdate) => Task.FromResult(false);
    }
}
