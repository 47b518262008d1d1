/*
 * A cash balance paired with the last cash entry value.
 */
namespace DalleRio.Core;

public readonly record struct CashCountSnapshot(long Balance, long LastCashEntry);
