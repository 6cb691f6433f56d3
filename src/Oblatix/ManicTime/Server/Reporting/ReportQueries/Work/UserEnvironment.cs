/*
 * Pairs a user id with an environment id as a value-equality record.
 */
namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record UserEnvironment(int UserId, string EnvironmentId);
