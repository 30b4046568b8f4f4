using Xunit;

// Tests that start the server share its fixed paths under /var/run/jexus, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
