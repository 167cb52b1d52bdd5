/*
 * Defines choices for handling document properties and protecting the output.
 */
namespace MagicPdfMerge.Core;

public enum PropertiesMode { Keep, Clear, Edit }
public enum OutputProtection { None, Password }
