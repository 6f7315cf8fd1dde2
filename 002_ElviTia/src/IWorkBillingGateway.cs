/*
 * Reserves, completes or cancels billable project work, tracked through the returned receipt.
 */
namespace ElviTia;

public interface IWorkBillingGateway
{
    Task<WorkReceipt> Reserve(Project p, string id, string kind, string run);
    Task Complete(Project p, WorkReceipt receipt);
    Task Cancel(Project p, WorkReceipt receipt);
}
