using System.Data.Common;
using System.Security.Permissions;
using System.Transactions;
using Assert = System.Diagnostics.Debug;
using GarvaNia.EnterpriseLibrary.Properties;

namespace GarvaNia.EnterpriseLibrary.Operations
{
    /// <summary>
    /// Defines the transaction mode.
    /// </summary>
    public enum TransactionOption
    {
        /// <summary>
        /// Joins the ambient transaction if there is one, and otherwise runs without a transaction.
        /// </summary>
        Allow,

        /// <summary>
        /// Corresponds to <c>TransactionScopeOption.Required</c>.
        /// </summary>
        Create,

        /// <summary>
        /// Corresponds to <c>TransactionScopeOption.RequiresNew</c>.
        /// </summary>
        CreateNew,

        /// <summary>
        /// Corresponds to <c>TransactionScopeOption.Suppress</c>.
        /// </summary>
        Suppress,
    }

    /// <summary>
    /// Defines the transaction escalation mode.
    /// </summary>
    public enum TransactionEscalation
    {
        /// <summary>
        /// Transactions may escalate based on database behavior.
        /// </summary>
        Automatic,

        /// <summary>
        /// Transactions will try to promote immediately to a distributed transaction.
        /// </summary>
        Immediate,
    }
}
