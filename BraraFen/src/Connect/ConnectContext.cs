using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BraraFen.Connect.IntegrationHelpers;
using BraraFen.Connect.Models;
using BraraFen.Interfaces;
using System.Windows;
using Microsoft.Data.Sqlite;
using System.Transactions;

namespace BraraFen.Connect
{
    public class ConnectContext: DbContext, IContext
    {
        public DbSet<Operator> Operators { get; set; }
        public DbSet<Configuration> Configuration { get; set; }
        public DbSet<Device> Devices { get; set; }
        public DbSet<XProtectCamera> Cameras { get; set; }
        public DbSet<DeviceCamera> DeviceCamera { get; set; }
        public DbSet<CallLog> CallLogs { get; set; }
        public DbSet<Group> Groups { get; set; }
        public DbSet<GroupMessage> GroupMessages { get; set; }
        public string DbPath { get; set; }
        public bool DisplayErrorMessage { get; set; } = false;
        public Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade DatabaseFacade => this.Database;
        static ConnectContext()
        {
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
        }
        public ConnectContext()
        {
            var folder = Environment.SpecialFolder.LocalApplicationData;
            var path = Environment.GetFolderPath(folder);

            var fileNameDir = "Selrevel Call Handler";
            var fileName = "Configuration.db";

            string totalDbPath = Path.Combine(path, fileNameDir);
            // parentFolder is computed but never read; only totalDbPath decides where the database
            // file goes.
            string parentFolder = Path.GetDirectoryName(totalDbPath);
            // CreateDirectory also succeeds when the folder exists, so this check only skips a
            // redundant call; the folder must exist before SQLite can create the file inside it.
            if (!Directory.Exists(totalDbPath))
            {
                Directory.CreateDirectory(totalDbPath);
            }
            this.DbPath = Path.Combine(totalDbPath, fileName);
        }
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // state is kept out of the model, so it gets no column and is never saved or loaded.
            modelBuilder.Entity<Device>().Ignore(x => x.state);
            // MachineName on Configuration is the foreign key, so each operator has at most one
            // configuration, matched by machine name.
            modelBuilder.Entity<Operator>()
            .HasOne(o => o.Confguration)
            .WithOne(c => c.Operator)
            .HasForeignKey<Configuration>(c => c.MachineName);

            // The composite key allows one row per device and camera pair; linking the same pair
            // twice is a key conflict.
            modelBuilder.Entity<DeviceCamera>()
            .HasKey(dc => new { dc.DeviceId, dc.CameraId });

            modelBuilder.Entity<DeviceCamera>()
                .HasOne(dc => dc.Device)
                .WithMany(d => d.DeviceCameras)
                .HasForeignKey(dc => dc.DeviceId);

            modelBuilder.Entity<DeviceCamera>()
                .HasOne(dc => dc.Camera)
                .WithMany(c => c.DeviceCameras)
                .HasForeignKey(dc => dc.CameraId);



        }
        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            // Sensitive data logging puts parameter values into logs and exception messages, and
            // those messages reach the error log and message boxes below.
            options.EnableSensitiveDataLogging(true);
            // DbPath is set in the constructor, so the connection string always points at the
            // per-user file built there.
            options.UseSqlite("Data Source=" + this.DbPath);
        }
        /// <summary>
        /// Failures are logged and optionally shown but never rethrown, so callers cannot tell
        /// whether initialisation succeeded.
        /// </summary>
        public void InitializeDatabase()
        {
            try
            {                
                bool dbExists = CheckIfDatabaseExists();
                bool appliedMigrations = CheckAppliedMigrations();
                // All three checks run before any change, so tablesExistInDatabase reflects the
                // state before migrating; if migrations create the tables, CreateMissingTables
                // still runs but finds nothing missing.
                bool tablesExistInDatabase = CheckTablesExistInDatabase();

                // Scenario when database is not created
                if (dbExists == false || appliedMigrations == false)
                {
                    ApplyMigrations();
                }
                if(tablesExistInDatabase == false)
                {
                    CreateMissingTables();
                }
               
            }
            catch (SqliteException ce)
            {
                // Fire and forget; if ErrorLogger is null the awaited task is null and the task
                // faults, which nobody observes.
                Task.Run(async()=> await ControlerMaper.Controler.ErrorLogger?.LogMessage(ErrorLogger.LogLevel.Error, ce.Message, ce));
                if (DisplayErrorMessage) { MessageBox.Show(ce.Message); }
            }
            catch (Exception ex)
            {
                Task.Run(async () => await ControlerMaper.Controler.ErrorLogger?.LogMessage(ErrorLogger.LogLevel.Error, ex.Message, ex));
                if (DisplayErrorMessage) { MessageBox.Show(ex.Message); }
            }




        }
        private bool CheckIfDatabaseExists()
        {
            return Database.CanConnect();
        }
        /// <summary>
        /// Returns false as soon as one migration found in the assembly holding IContext is not
        /// recorded in the database; with no migration classes it returns true.
        /// </summary>
        private bool CheckAppliedMigrations()
        {
            // Get assembly containing migration classes (usually where your DbContext is defined)
            Assembly assembly = typeof(IContext).Assembly;

            // Find all classes that inherit from Migration
            var migrationClasses = assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(MigrationAttribute), false).Any())
                .ToList();

            // Get the applied migrations from the database
            var appliedMigrations = Database.GetAppliedMigrations();

            // Check if all migrations are applied
            foreach (var migrationClass in migrationClasses)
            {
                var migrationAttribute = migrationClass.GetCustomAttribute<MigrationAttribute>();
                if (migrationAttribute != null)
                {
                    string migrationId = migrationAttribute?.Id;

                    // Check if the migration is applied
                    if (!appliedMigrations.Contains(migrationId))
                    {
                        // Migration not applied for this migration run
                        return false;
                    }
                    
                }
            }
            return true;
        }
        private void ApplyMigrations()
        {
            try
            {
                // Suppress keeps Migrate out of any ambient transaction, since SQLite migrations
                // run their own transactions.
                using (var transaction = new TransactionScope(TransactionScopeOption.Suppress))
                {
                    Database.Migrate();
                    transaction.Complete();
                }
            }
            catch (Exception exe)
            {
                Task.Run(async () => await ControlerMaper.Controler.ErrorLogger?.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe));
                if (DisplayErrorMessage) { MessageBox.Show(exe.Message, "Database Migration Error!"); }

            }
        }
        /// <summary>
        /// Compares the model's table names with those in sqlite_master; a single absent table
        /// returns false.
        /// </summary>
        private bool CheckTablesExistInDatabase()
        {
            // Get the entity types defined in your DbContext
            var entityTypes = Model.GetEntityTypes();

            // Extract table names from entity types
            var tableNames = entityTypes.Select(entityType => entityType.GetTableName()).ToList();

            // Get the existing table names from the database
            var existingTableNames = GetDatabaseTableNames(this);

            // Check if all table names exist in the database
            foreach (var tableName in tableNames)
            {
                if (!existingTableNames.Contains(tableName))
                {
                    return false; // At least one table name is missing
                }
            }

            return true; // All table names exist in the database
        }
        private List<string> GetDatabaseTableNames(DbContext context)
        {
            // Get the database connection
            var connection = context.Database.GetDbConnection();

            // Initialize a list to store the table names
            var tableNames = new List<string>();

            // Open the connection and retrieve the table names
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
                // Opening an already open connection throws; this relies on the connection being
                // closed when the query starts.
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tableNames.Add(reader.GetString(0));
                    }
                }
            }

            return tableNames;
        }
        /// <summary>
        /// Builds each missing table from the model alone, without indexes or foreign keys, so
        /// those tables are simpler than migrated ones.
        /// </summary>
        private void CreateMissingTables()
        {
            // Get the entity types defined in your DbContext
            var entityTypes = Model.GetEntityTypes();

            // Extract table names from entity types
            var tableNames = entityTypes.Select(entityType => entityType.GetTableName()).ToList();

            // Get the existing table names from the database
            var existingTableNames = GetDatabaseTableNames(this);

            // Check each table name and create if it does not exist
            foreach (var tableName in tableNames)
            {
                if (!existingTableNames.Contains(tableName))
                {
                    // Create the table
                    CreateTableInDatabase(this, tableName);
                }
            }
        }
        private void CreateTableInDatabase(DbContext context, string tableName)
        {
            // Get the database connection
            var connection = context.Database.GetDbConnection();

            // Define the SQL statement to create the table
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetCreateTableSQLFor(tableName);
                // Same open-connection rule as in GetDatabaseTableNames, and the connection is
                // left open afterwards.
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        // Method to get the SQL statement for creating a table based on the entity type name
        private string GetCreateTableSQLFor(string tableName)
        {
            // Get the entity type mapped to this table; a table's name is not always its entity's
            // name with an 's' (Cameras holds XProtectCamera)
            var entityType = Model.GetEntityTypes().First(e => e.GetTableName() == tableName);

            // Start building the SQL string with proper indentation
            var sb = new IndentedStringBuilder();
            var primaryKeyColumns = new List<string>();
            sb.AppendLine("CREATE TABLE " + tableName + " (");

            // Iterate over each property (column) of the entity type
            foreach (var property in entityType.GetProperties())
            {
                sb.Append("    ");
                // Append the column name and type
                sb.Append(property.Name);
                sb.Append(" ");
                sb.Append(GetColumnType(property));

                if (property.IsNullable == false) 
                    { sb.Append(" NOT NULL"); }
                // A comma follows every column but the last; the primary key clause adds its own
                // leading comma.
                if (property.Equals(entityType.GetProperties().Last()) != true) {   sb.AppendLine(",");   }
                
                // Key columns are gathered in property order; with DeviceCamera's composite key
                // this gives PRIMARY KEY (DeviceId, CameraId) or the reverse, depending on that
                // order.
                if (property.IsPrimaryKey())
                {
                    primaryKeyColumns.Add(property.Name);
                }
                
            }

            // Add primary key constraint
            if (primaryKeyColumns.Any())
            {
                sb.AppendLine(",");
                sb.Append("    PRIMARY KEY (");
                sb.Append(string.Join(", ", primaryKeyColumns));
                sb.AppendLine(")");
            }

            sb.AppendLine(");");

            return sb.ToString();
        }

        // Method to find the entity type by its name
        private IEntityType FindEntityTypeByName(string entityTypeName)
        {
            // Only types in this exact namespace can be found; entities elsewhere return null.
            entityTypeName = "BraraFen.Connect.Models." + entityTypeName; // The namespace of the model classes is added manually.

            var entityTypes = Model.GetEntityTypes();

            foreach (var entityType in entityTypes)
            {
                // Compare the entity type name with the provided name
                if (entityType.Name == entityTypeName)
                {
                    return entityType;
                }
            }

            return null;
        }
      
        // Method to get the SQL column type based on the CLR type of the property
        private string GetColumnType(IProperty property)
        {
            Type clrType = property.ClrType;

            // Types not listed, such as Guid, nullable value types or enums, reach the throw,
            // which aborts table creation and lands in InitializeDatabase's catch.
            if (clrType == typeof(int) || clrType == typeof(long) || clrType == typeof(short) || clrType == typeof(byte))
            {
                return "INTEGER";
            }
            else if (clrType == typeof(float) || clrType == typeof(double))
            {
                return "REAL";
            }
            else if (clrType == typeof(decimal))
            {
                return "NUMERIC";
            }
            else if (clrType == typeof(string))
            {
                return "TEXT";
            }
            else if (clrType == typeof(bool))
            {
                return "INTEGER";
            }
            else if (clrType == typeof(DateTime))
            {
                return "TEXT";
            }
            else
            {
                throw new NotSupportedException($"Type {clrType} is not supported.");
            }
        }
        // IndentedStringBuilder class to handle nested indentation
        private class IndentedStringBuilder
        {
            private readonly StringBuilder _stringBuilder = new StringBuilder();
            private int _indentationLevel = 0;

            public void Append(string value)
            {
                // Indentation is added on every Append, not only at line starts; at level 0, the
                // only level used, it adds nothing.
                _stringBuilder.Append(new string(' ', _indentationLevel * 4)); // 4 spaces for each indentation level
                _stringBuilder.Append(value);
            }

            public void AppendLine(string value = "")
            {
                Append(value);
                _stringBuilder.AppendLine();

            }

            public override string ToString()
            {
                return _stringBuilder.ToString();
            }
        }
        /// <summary>
        /// Errors are logged, and shown when error messages are on, then passed on to the caller.
        /// </summary>
        public override int SaveChanges()
        {
            try
            {
                return base.SaveChanges();
            }
            catch (Exception exe)
            {
                Task.Run(async () => await ControlerMaper.Controler.ErrorLogger?.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe));
                if (ControlerMaper.Controler.DisplayErrorMessages) { MessageBox.Show(exe.Message); }
                throw;
            }
        }        
        /// <summary>
        /// This overload hides the base async method's return value and, unlike SaveChanges, lets
        /// exceptions reach the caller.
        /// </summary>
        public async Task SaveChangesAsync()
        {
            await base.SaveChangesAsync();
        }        
        /// <summary>
        /// A config whose ID is not in the database is added, one that is has its values copied,
        /// then the changes are saved at once.
        /// </summary>
        public void AttachConfiguration(Models.Configuration config)
        {
            // Ensure the Configuration is attached correctly
            var existingConfig = this.Configuration.Find(config.ID);

            if (existingConfig == null)
            {
                // If not found in the local context, attach it as new
                this.Configuration.Attach(config);
                this.Entry(config).State = EntityState.Added;
            }
            else
            {
                // If found, update the existing one
                this.Entry(existingConfig).CurrentValues.SetValues(config);
            }

            // Save changes to the database
            this.SaveChanges();
        }
    }
}
