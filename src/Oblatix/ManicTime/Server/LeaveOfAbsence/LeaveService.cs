/*
 * Two classes with no members, both registered as singletons in the container.
 */
namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveService;

public class LeaveTypeDatabase;
