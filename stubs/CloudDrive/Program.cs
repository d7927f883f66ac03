// Stand-in for the OneDrive app folder behind Microsoft Graph, which can't be had here. It answers the
// requests that TeldaRex.Infrastructure's OneDriveSyncStore sends, on files in the folder named by --data.
// The store sends the signed-in user's access token as a Bearer header: this local stand-in accepts it
// without checking it and keeps each token's blobs in a folder of their own.
TeldaRex.CloudDrive.CloudDriveServer.Build(args).Run();
