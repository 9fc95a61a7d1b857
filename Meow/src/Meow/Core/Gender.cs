using System.Text.Json.Serialization;
namespace Meow.Core { [JsonConverter(typeof(GenderJson))] public enum Gender{Male,Female,Unstated} }
