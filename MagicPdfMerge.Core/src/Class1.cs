/*
 * Declares an empty public class that has no members.
 */
namespace MagicPdfMerge.Core;

public class Class1
{
}
