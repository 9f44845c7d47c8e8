/*
 * Message identifiers for the PDF sample and for parsing errors.
 */
namespace PdfSharp
{
  /// <summary>
  /// Messages for the sample project.
  /// </summary>
  enum PSMsgID
  {
    /// <summary>
    /// SampleMessage1.
    /// </summary>
    SampleMessage1,

    /// <summary>
    /// SampleMessage2.
    /// </summary>
    SampleMessage2,

    /// <summary>
    /// Parser and encryption error identifiers follow the two sample messages.
    /// </summary>
    NameMustStartWithSlash,
    UserOrOwnerPasswordRequired,
    UnexpectedToken,
    UnknownEncryption,
  }
}
