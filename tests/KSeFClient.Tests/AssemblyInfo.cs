using Xunit;

// Every test shares the program's fixed C:\DALNEMEX\KSEF2027 folders and AppState.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
