using System.Text.Json.Serialization;
namespace Meow.Core { public enum AppLanguage{Chinese,English} public enum ChatKind{Single,Group,Unknown} public enum Direction{Incoming,Outgoing,Unknown} }
