/*
 * Immutable record carrying one checkout order's identifiers, plan, amount, currency and credits.
 */
namespace ElviTia.Commercial;
public sealed record CheckoutOrder(string OrderId, string KeyId, string PlanId, int Amount, string Currency, int Credits);
