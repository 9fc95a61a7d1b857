namespace Meow.Core { public enum LicenseFailure{Refused,Unreachable,NotConfigured} public enum LicenseItem{Key,Lease,Seen,InstallId} }
