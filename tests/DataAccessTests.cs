/*
 * Checks the data-access layer's basic operations on ActiveUserSession and
 * SecurityCacheRefreshRequest rows: insert, select by key, by filter and in bulk, update and
 * delete. DBSelectSingle returns the number of matching rows, 2 for the two ANN rows and 0 for
 * none, and on a miss leaves the object's fields untouched. Without a filter, it selects by the
 * primary key already set on the object.
 */
using System;
using System.Linq;
using Lanrator.Security.RBAC.Services;
using Xunit;

namespace Lanrator.Security.Tests
{
    public class DataAccessTests : TestSupport
    {
        private static ActiveUserSession Insert(string user)
        {
            ActiveUserSession session = new ActiveUserSession { UserName = user, UserDomain = "D", ApplicationName = "APP", LastActivityDate = DateTime.Now };
            session.DBInsert();
            return session;
        }

        [Fact]
        public void InsertGivesAGuidKeyAndSelectsFindByKeyAndByFilter()
        {
            ActiveUserSession first = Insert("ANN");
            Insert("ANN");
            // The key is assigned on insert as a GUID string.
            Assert.True(Guid.TryParse(first.ActiveUserSessionId, out _));

            ActiveUserSession byKey = new ActiveUserSession(first.ActiveUserSessionId);
            Assert.Equal("ANN", byKey.UserName);
            // The one-millisecond tolerance allows for the database storing times more coarsely
            // than DateTime ticks.
            Assert.Equal(first.LastActivityDateGMT, byKey.LastActivityDateGMT, TimeSpan.FromMilliseconds(1));

            ActiveUserSession byFilter = new ActiveUserSession();
            Assert.Equal(2, byFilter.DBSelectSingle("UserName = 'ANN'"));
            Assert.Equal("APP", byFilter.ApplicationName);

            ActiveUserSession missing = new ActiveUserSession { UserName = "KEPT" };
            Assert.Equal(0, missing.DBSelectSingle("UserName = 'NOBODY'"));
            Assert.Equal("KEPT", missing.UserName);
        }

        [Fact]
        public void UpdateAndDeleteWorkByPrimaryKey()
        {
            ActiveUserSession changed = Insert("ANN");
            ActiveUserSession other = Insert("BEN");
            changed.UserName = "ANNE";
            // The update is keyed on ActiveUserSessionId alone, so BEN's row keeps its name.
            changed.DBUpdate();
            Assert.Equal("ANNE", new ActiveUserSession(changed.ActiveUserSessionId).UserName);
            Assert.Equal("BEN", new ActiveUserSession(other.ActiveUserSessionId).UserName);

            changed.DBDelete();
            Assert.Equal(0, new ActiveUserSession { ActiveUserSessionId = changed.ActiveUserSessionId }.DBSelectSingle());
            Assert.Equal(1, new ActiveUserSession { ActiveUserSessionId = other.ActiveUserSessionId }.DBSelectSingle());
        }

        [Fact]
        public void SelectMultipleFiltersAndOrdersAndLoadsInt32IntoLong()
        {
            Exec("INSERT INTO SecurityCacheRefreshRequest (EntityName, EntityType) VALUES ('c', 1), ('b', 2), ('a', 1)");

            // Rows c, b and a get ids first, first+1 and first+2. Filtering on type 1 and ordering
            // by name gives a (first+2) then c (first), and those ids must load into the long
            // property.
            object[] rows = new SecurityCacheRefreshRequest().DBSelectMultiple("EntityType = 1", "EntityName");
            Assert.Equal(new[] { "a", "c" }, rows.Cast<SecurityCacheRefreshRequest>().Select(r => r.EntityName));
            long first = Convert.ToInt64(Scalar("SELECT MIN(SecurityCacheRefreshRequestId) FROM SecurityCacheRefreshRequest"));
            Assert.Equal(new[] { first + 2, first }, rows.Cast<SecurityCacheRefreshRequest>().Select(r => r.SecurityCacheRefreshRequestId));
            // With no filter or order, every row is returned.
            Assert.Equal(3, new SecurityCacheRefreshRequest().DBSelectMultiple().Length);
        }
    }
}
