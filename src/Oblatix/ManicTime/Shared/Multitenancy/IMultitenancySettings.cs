/*
 * Declares two empty interfaces, each with an empty implementing class; they carry no state or
 * behavior.
 */
namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings;

public class MultitenancySettings : IMultitenancySettings;

public interface IUserContextScopeFactory;

public class UserContextScopeFactory : IUserContextScopeFactory;
