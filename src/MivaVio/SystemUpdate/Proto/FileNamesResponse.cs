/*
 * Holds a list of file names, sent as repeated string field 1 (tag 10, length-delimited UTF-8).
 * One static codec drives writing, sizing and reading, so all three agree on the tag. Anything
 * else read from the wire is kept in _unknownFields and written back after the names. MergeFrom on
 * another message appends its names rather than replacing them. The list itself can never be
 * swapped out, only edited in place through FileNames.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace MivaVio.SystemUpdate.Proto {

#region Messages
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public sealed class FileNamesResponse : pb::IMessage<FileNamesResponse> {
  private static readonly pb::MessageParser<FileNamesResponse> _parser = new pb::MessageParser<FileNamesResponse>(() => new FileNamesResponse());
  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pb::MessageParser<FileNamesResponse> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pbr::MessageDescriptor Descriptor {
    get { return global::MivaVio.SystemUpdate.Proto.SystemupdateReflection.Descriptor.MessageTypes[12]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public FileNamesResponse() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public FileNamesResponse(FileNamesResponse other) : this() {
    // Cloning gives the copy its own list, so adding to one message's names leaves the other's
    // unchanged.
    fileNames_ = other.fileNames_.Clone();
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public FileNamesResponse Clone() {
    return new FileNamesResponse(this);
  }

  public const int FileNamesFieldNumber = 1;
  /// <summary>
  /// Tag 10 is field 1 with wire type 2; each name is written as a tag byte, a length varint and
  /// its UTF-8 bytes.
  /// </summary>
  private static readonly pb::FieldCodec<string> _repeated_fileNames_codec
      = pb::FieldCodec.ForString(10);
  private readonly pbc::RepeatedField<string> fileNames_ = new pbc::RepeatedField<string>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public pbc::RepeatedField<string> FileNames {
    get { return fileNames_; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override bool Equals(object other) {
    return Equals(other as FileNamesResponse);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public bool Equals(FileNamesResponse other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // The lists are compared element by element in order, so the same names in a different order
    // are not equal.
    if(!fileNames_.Equals(other.fileNames_)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override int GetHashCode() {
    int hash = 1;
    hash ^= fileNames_.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void WriteTo(pb::CodedOutputStream output) {
    fileNames_.WriteTo(output, _repeated_fileNames_codec);
    if (_unknownFields != null) {
      _unknownFields.WriteTo(output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int CalculateSize() {
    int size = 0;
    // Example: names "a" and "bc" cost 1+1+1 and 1+1+2 bytes, giving 7; an empty list adds 0 and
    // writes nothing.
    size += fileNames_.CalculateSize(_repeated_fileNames_codec);
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(FileNamesResponse other) {
    if (other == null) {
      return;
    }
    // Appends and keeps duplicates: merging ["x"] into ["x"] yields ["x", "x"].
    fileNames_.Add(other.fileNames_);
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(pb::CodedInputStream input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
        default:
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
          break;
        case 10: {
          // Each occurrence of tag 10 appends one name, so names spread across the input are
          // gathered in wire order.
          fileNames_.AddEntriesFrom(input, _repeated_fileNames_codec);
          break;
        }
      }
    }
  }

}

#endregion Messages

}

#endregion Designer generated code
