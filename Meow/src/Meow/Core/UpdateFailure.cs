namespace Meow.Core { public enum UpdateFailure{NotConfigured,Unreachable,BadSignature,Checksum} }
