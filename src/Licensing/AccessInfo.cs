/*
 * Carries one access check: level, trial days left and status text.
 */
namespace RacePaintShop.Core.Licensing;

public sealed record AccessInfo(AccessLevel Level, int TrialDaysLeft, string Status);
