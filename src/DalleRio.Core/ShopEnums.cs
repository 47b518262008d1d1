/*
 * All enum values are fixed explicitly. ShopSection is a bit set whose members are distinct powers
 * of two.
 */
using System;

namespace DalleRio.Core;

public enum CashMovement
{
    Deposit = 0,
    Withdrawal = 1,
}

public enum PaymentMethod
{
    Cash = 0,
    Card = 1,
}

public enum PurchaseMethod
{
    Cash = 0,
    Bank = 1,
    Credit = 2,
}

public enum ReportKind
{
    Sales = 0,
    Stock = 1,
    Purchases = 2,
    CashFlow = 3,
    EmployeeSales = 4,
}

/// <summary>
/// With Flags, one value can hold several sections, e.g. Cashier | Invoices = 5.
/// </summary>
[Flags]
public enum ShopSection
{
    None = 0,
    Cashier = 1,
    Inventory = 2,
    Invoices = 4,
    Purchases = 8,
    Cash = 16,
    Accounting = 32,
    Reports = 64,
    Overview = 128,
    Employees = 256,
    Settings = 512,
}

public enum SupplyMode
{
    Unknown = 0,
    Individual = 1,
    Case = 2,
}
