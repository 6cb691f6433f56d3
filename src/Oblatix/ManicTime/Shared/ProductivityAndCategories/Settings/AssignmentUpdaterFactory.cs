/*
 * Declares an empty class with no members, state or behavior.
 */
namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

public class AssignmentUpdaterFactory;
