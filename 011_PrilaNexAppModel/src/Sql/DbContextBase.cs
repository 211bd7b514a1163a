/*
 * Base for database contexts: it keeps a connection and its dialect, fetches the dialect's query
 * store of type QS, and lets subclasses run one query over a long parameter sequence in batches,
 * joining the results in call order.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrilaNex.AppModel.Sql
{
	public class DbContextBase<QS>
		where QS : QueryStoreBase<QS>, new()
	{
		protected QS _QueryStore;

		public DbContextBase(ScopedDbConnection dbConnection)
		{
			DbConnection = dbConnection;
			Dialect = dbConnection.Dialect;
			_QueryStore = Dialect.GetQueryStore<QS>();
		}

		public ScopedDbConnection DbConnection { get; }
		public ISqlDialect Dialect { get; }

		protected async Task<List<R>> QuerySequenceAsync<P, R>(System.Func<IList<P>, Task<List<R>>> queryAsync, System.Collections.Generic.IEnumerable<P> parameterSequence)
		{
			List<R> results = new List<R>();
			List<P> ps = new List<P>();
			foreach (var p in parameterSequence)
			{
				ps.Add(p);
				// Batches hold at most 2099 parameters; e.g. 5000 parameters give calls of 2099,
				// 2099 and 802.
				if (ps.Count == 2099)
				{
					results.AddRange(await queryAsync(ps).ConfigureAwait(false));
					ps.Clear();
				}
			}
			if (ps.Count > 0)
				results.AddRange(await queryAsync(ps).ConfigureAwait(false));
			return results;
		}
	}
}
