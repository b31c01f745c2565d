/*
 * The two core GetSecureItems overloads that the other overloads hand off to: a query over the
 * SecureItemsLookup index limited to the space-delimited search paths (wildcards allowed) and
 * entity types, then the optional filter, search, sort and page, with or without a transformer.
 * A null path string searches every path; an empty one has no path to search in.
 */
namespace Velrania.Server.Core.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using Velrania.Server.Core.Extensions;
    using Velrania.Server.Indexes;
    using Raven.Abstractions.Data;
    using Raven.Client;
    using Raven.Client.Indexes;
    using Raven.Client.Linq;

    public partial class AuthorizationService
    {
        /// <summary>
        /// Runs the shared query through the given transformer and returns its paged results, or an
        /// empty array when QuerySecureItems returns null for a blank path string.
        /// </summary>
        public IEnumerable<TResult> GetSecureItems<TResult, TTransformer>(string searchinpaths, string entitytype, Expression<Func<SecureItemsLookup.Result, bool>> filter = null, Expression<Func<SecureItemsLookup.Result, object>> search = null, string searchterms = null, Expression<Func<SecureItemsLookup.Result, string>> orderby = null, Expression<Func<SecureItemsLookup.Result, string>> orderbydescending = null, int skip = 0, int take = Const.DEFAULT_QUERY_SIZE, bool wait = false) where TTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>, new()
        {
            using (var session = _store.OpenSession())
            {
                var query = this.QuerySecureItems(session, searchinpaths, entitytype, filter, search, searchterms, orderby, orderbydescending, wait);

                if (query == null)
                {
                    return new TResult[0];
                }

                // Page fills an array before the session is disposed, so the results stay usable
                // after the session closes.
                return Page(query.TransformWith<TTransformer, TResult>(), session, skip, take);
            }
        }

        /// <summary>
        /// Untransformed counterpart of the overload above, returning the raw index results.
        /// </summary>
        public IEnumerable<SecureItemsLookup.Result> GetSecureItems(string searchinpaths, string entitytype, Expression<Func<SecureItemsLookup.Result, bool>> filter = null, Expression<Func<SecureItemsLookup.Result, object>> search = null, string searchterms = null, Expression<Func<SecureItemsLookup.Result, string>> orderby = null, Expression<Func<SecureItemsLookup.Result, string>> orderbydescending = null, int skip = 0, int take = Const.DEFAULT_QUERY_SIZE, bool wait = false)
        {
            using (var session = _store.OpenSession())
            {
                var query = this.QuerySecureItems(session, searchinpaths, entitytype, filter, search, searchterms, orderby, orderbydescending, wait);

                if (query == null)
                {
                    return new SecureItemsLookup.Result[0];
                }

                return Page(query, session, skip, take);
            }
        }

        private IRavenQueryable<SecureItemsLookup.Result> QuerySecureItems(IDocumentSession session, string searchinpaths, string entitytype, Expression<Func<SecureItemsLookup.Result, bool>> filter, Expression<Func<SecureItemsLookup.Result, object>> search, string searchterms, Expression<Func<SecureItemsLookup.Result, string>> orderby, Expression<Func<SecureItemsLookup.Result, string>> orderbydescending, bool wait)
        {
            // Only a non-null path string that is empty or whitespace stops the query here.
            if (searchinpaths != null && string.IsNullOrWhiteSpace(searchinpaths))
            {
                return null;
            }

            // Raised so that a large page gathered through TakeAll on this session stays within
            // the session's request limit.
            session.Advanced.MaxNumberOfRequestsPerSession = 1024;

            var query = session.Query<SecureItemsLookup.Result, SecureItemsLookup>();

            if (wait)
            {
                query = query.Customize(x => x.WaitForNonStaleResultsAsOfNow());
            }

            if (searchinpaths != null)
            {
                // And-combined with the later searches, so an item must match the paths as well as
                // any entity type and search terms.
                query = query.Search(x => x.AuthorizationPath, ReduceSearchPath(searchinpaths), 1, SearchOptions.And, EscapeQueryOptions.AllowAllWildcards);
            }

            if (!string.IsNullOrWhiteSpace(entitytype))
            {
                // Entity type is searched without the wildcard option that the path and term
                // searches use.
                query = query.Search(x => x.EntityType, entitytype, 1, SearchOptions.And);
            }

            if (search != null && !string.IsNullOrWhiteSpace(searchterms))
            {
                query = query.Search(search, searchterms, 1, SearchOptions.And, EscapeQueryOptions.AllowAllWildcards);
            }

            if (filter != null)
            {
                query = query.Where(filter);
            }

            // When both sort keys are given, ascending wins and the descending one is ignored.
            if (orderby != null)
            {
                query = query.OrderBy(orderby);
            }
            else if (orderbydescending != null)
            {
                query = query.OrderByDescending(orderbydescending);
            }

            return query;
        }

        /// <summary>
        /// A page larger than one server request is gathered through TakeAll.
        /// </summary>
        private static T[] Page<T>(IRavenQueryable<T> query, IDocumentSession session, int skip, int take)
        {
            // Skip is applied before any take; the cast restores the Raven queryable type that
            // TakeAll and Take are applied to.
            var skipped = (IRavenQueryable<T>)query.Skip(skip);

            // For example the Int32.MaxValue take used when listing hubs goes through TakeAll and
            // is then cut to size.
            if (take > Const.DEFAULT_QUERY_SIZE)
            {
                return skipped.TakeAll(session).Take(take).ToArray();
            }

            return skipped.Take(take).ToArray();
        }
    }
}
