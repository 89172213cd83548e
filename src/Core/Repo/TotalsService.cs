/*
 * Computes a revision's totals on demand. It reads scope items and pricing through
 * ProjectRepository, hands them with the project to EstimatorCalculator, and keeps the latest
 * result in Totals. Initialize must be called before ComputeTotals.
 */
using System;
using JalroRex.Core.Calc;
using JalroRex.Core.Models;


namespace JalroRex.Core.Repo
{
    public sealed class TotalsService
    {
        private ProjectRepository? _projects;
        private SettingsService? _settings;

        private readonly EstimatorCalculator _calc = new EstimatorCalculator();

        public TotalsSnapshot Totals { get; private set; } = new TotalsSnapshot();

        public void Initialize(ProjectRepository projects, SettingsService settings)
        {
            _projects = projects;
            _settings = settings;
            ReloadFromDb();
        }

        /// <summary>
        /// Only resets Totals to an empty snapshot; nothing is read from storage here.
        /// </summary>
        public void ReloadFromDb()
        {
            Totals = new TotalsSnapshot();
        }

        public TotalsSnapshot ComputeTotals(ProjectHeader project, RevisionHeader revision)
        {
            // Both dependencies come from Initialize; calling this method first throws.
            if (_projects == null || _settings == null)
                throw new InvalidOperationException("TotalsService not initialized.");

            var items = _projects.GetScopeItems(revision.RevisionId);
            // Pricing is looked up by revision id, with the current app settings passed along.
            var pricing = _projects.GetPricing(revision.RevisionId, _settings.Current);

            var totals = _calc.Calculate(project, pricing, items);

            // Replaced on every call, so Totals reflects the last revision computed.
            Totals = totals;
            return totals;
        }
    }
}
