// Thrts3Networking, Account, Match and Core are singletons: no test runs beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
