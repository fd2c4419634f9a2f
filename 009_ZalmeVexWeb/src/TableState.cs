namespace ZalmeVex.Web;

/// <summary>What the phone table map draws a table as.</summary>
public enum TableState { Free = 0, Mine = 1, OtherWaiter = 2, BillPrinted = 3, Locked = 4 }
