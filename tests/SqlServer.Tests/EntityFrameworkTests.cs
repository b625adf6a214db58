// Tests of the SQL Server stand-in (stubs/SqlServer) through EF6's SQL Server provider.
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace SqlServer.Tests
{
    public class EfConfiguration : DbConfiguration
    {
        public EfConfiguration()
        {
            // Registers EF6's SQL Server provider services under the System.Data.SqlClient
            // invariant name in code, so the context needs no provider entry in a config file.
            SetProviderServices(SqlProviderServices.ProviderInvariantName, SqlProviderServices.Instance);
        }
    }

    /// <summary>
    /// Maps the entity to the table that the test creates by hand. Id is the key by convention, and
    /// EF treats an int key as generated by the store, so it reads each new identity value back
    /// after SaveChanges.
    /// </summary>
    [Table("t_ef_item")]
    public class EfItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public bool Enabled { get; set; }
        public System.DateTime? Created { get; set; }
    }

    [DbConfigurationType(typeof(EfConfiguration))]
    public class EfContext : DbContext
    {
        /// <summary>
        /// A null initializer stops EF from creating or checking the database schema, so it uses
        /// the table exactly as the test created it.
        /// </summary>
        static EfContext() { Database.SetInitializer<EfContext>(null); }
        /// <summary>
        /// Passing true lets the context own the SqlConnection and dispose it along with itself.
        /// </summary>
        public EfContext() : base(new SqlConnection(SqlClientTests.ConnStr), true) { }
        public DbSet<EfItem> Items { get; set; }
    }

    public class EntityFrameworkTests
    {
        [Fact]
        public void DbContextReadsPagesInsertsAndUpdates()
        {
            using (var c = new SqlConnection(SqlClientTests.ConnStr))
            {
                c.Open();
                // Dropping and recreating the table restarts IDENTITY at 1 on every run, which is
                // what makes Max(Id) equal 5 below.
                new SqlCommand("DROP TABLE IF EXISTS t_ef_item", c).ExecuteNonQuery();
                new SqlCommand("CREATE TABLE t_ef_item (Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, Name nvarchar(50), Price decimal(18,2) NOT NULL, Enabled bit NOT NULL, Created datetime NULL)", c).ExecuteNonQuery();
            }
            using (var db = new EfContext())
            {
                // Price is i × 1.5 (1.5, 3, 4.5, 6, 7.5), and Enabled is true for the odd i values
                // 1, 3 and 5. The assertions that follow depend on these values.
                for (int i = 1; i <= 5; i++) db.Items.Add(new EfItem { Name = "item" + i, Price = i * 1.5m, Enabled = i % 2 == 1, Created = new System.DateTime(2024, 1, i) });
                db.SaveChanges();
                Assert.Equal(5, db.Items.Max(x => x.Id));
            }
            using (var db = new EfContext())
            {
                // Ordered by Id, skipping 1 row and taking 2 gives rows 2 and 3.
                var page = db.Items.OrderBy(x => x.Id).Skip(1).Take(2).ToList();
                Assert.Equal(new[] { "item2", "item3" }, page.Select(x => x.Name));
                Assert.Equal(3, db.Items.Count(x => x.Enabled));
                Assert.True(db.Items.Any(x => x.Price > 7m));
                // 1.5 + 3 + 4.5 + 6 + 7.5 = 22.5. Any(Price > 7) is true only because of item5 at
                // 7.5.
                Assert.Equal(22.5m, db.Items.Sum(x => x.Price));
                // Only item4 contains "4", and its price is 4 × 1.5 = 6.
                var first = db.Items.Where(x => x.Name.Contains("4")).First();
                Assert.Equal(6m, first.Price);
                // The context tracks the loaded entity, so SaveChanges sends an UPDATE for just
                // these changed properties.
                first.Price = 7.25m;
                first.Enabled = true;
                db.SaveChanges();
            }
            // A new context has no cached entities, so these values come back from the server.
            using (var db = new EfContext())
            {
                var four = db.Items.Single(x => x.Name == "item4");
                Assert.Equal(7.25m, four.Price);
                Assert.True(four.Enabled);
                Assert.Equal(new System.DateTime(2024, 1, 4), four.Created);
            }
        }
    }
}
