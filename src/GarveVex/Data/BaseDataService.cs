/*
 * Runs SQL text on one supplied DbConnection, which it opens on first use if it is not already
 * open. Callers can group writes in a transaction. Every command is built by CreateCommand, which
 * attaches the current transaction. Statements issued between BeginTransaction and
 * CommitTransaction or RollbackTransaction therefore run inside it, and all others run on their
 * own.
 */
using System.Data;
using System.Data.Common;

namespace ManagementConsole.Data
{
    public class BaseDataService : IBaseDataService
    {
        #region Fields

        private readonly DbConnection connection;
        /// <summary>
        /// Null outside a transaction. BeginTransaction sets it and EndTransaction clears it, so
        /// Commit or Rollback needs a prior BeginTransaction.
        /// </summary>
        private DbTransaction transaction;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// The connection is kept but never disposed here; the caller owns its lifetime.
        /// </summary>
        public BaseDataService(DbConnection dbConnection)
        {
            connection = dbConnection;
        }

        #endregion Constructor

        public DataTable GetDataTable(string sql)
        {
            DataTable dataTable = new DataTable();
            using (DbCommand command = CreateCommand(sql))
            using (DbDataReader reader = command.ExecuteReader())
            {
                // Load reads every row before the reader and command are disposed, so the returned
                // table stays usable afterwards.
                dataTable.Load(reader);
            }
            return dataTable;
        }

        public void BeginTransaction()
        {
            OpenConnection();
            transaction = connection.BeginTransaction();
        }

        public void UpdateLicense(string sql)
        {
            using (DbCommand command = CreateCommand(sql))
            {
                command.ExecuteNonQuery();
            }
        }

        public void CommitTransaction()
        {
            transaction.Commit();
            EndTransaction();
        }

        public void RollbackTransaction()
        {
            transaction.Rollback();
            EndTransaction();
        }

        private void EndTransaction()
        {
            transaction.Dispose();
            transaction = null;
        }

        private DbCommand CreateCommand(string sql)
        {
            OpenConnection();
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            return command;
        }

        private void OpenConnection()
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
        }
    }
}
