// Stand-in for the maker's bid server (RemoteBidApiUrl), which can't be had here. Start it with
//   dotnet run --project stubs/BidServer -- --urls http://127.0.0.1:5080 [--store <folder>]
// and point RemoteBidApiUrl in settings.json at http://127.0.0.1:5080/api/bids.
await BidServer.BidServerApp.Create(args).RunAsync();
