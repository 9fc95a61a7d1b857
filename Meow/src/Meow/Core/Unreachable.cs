namespace Meow.Core { public enum Unreachable{OffScreen,ChatWindowClosed,OtherTab} }
