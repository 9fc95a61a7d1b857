using System.Text.Json.Serialization;
namespace Meow.Core { public enum AppLanguage{Zh,En} public enum ChatKind{Single,Group,Unknown} public enum Direction{Incoming,Outgoing,Unknown} }
