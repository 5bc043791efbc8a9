/*
 * Value sets for order, payment and table state; each enum's first member is zero, so it is that
 * enum's default.
 */
namespace TouchPOS.Models;

public enum OrderStatus   { Open, Paid, Voided }
public enum OrderType      { EatIn, Collection, Delivery }
public enum PaymentMethod  { None, Cash, Card, Online }
public enum TableStatus    { Free, Occupied, Reserved }
