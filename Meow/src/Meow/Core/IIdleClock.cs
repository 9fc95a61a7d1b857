using System.Text.Json.Serialization;
namespace Meow.Core { public interface IIdleClock{TimeSpan IdleFor{get;}} }
