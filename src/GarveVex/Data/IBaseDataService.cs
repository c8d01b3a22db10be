/*
 * Declares SQL-text reads, statement execution and explicit transaction steps over one data
 * source.
 */
using System.Data;

namespace ManagementConsole.Data
{
    public interface IBaseDataService
    {
        DataTable GetDataTable(string sql);

        void BeginTransaction();

        void UpdateLicense(string sql);

        void CommitTransaction();

        void RollbackTransaction();
    }
}
