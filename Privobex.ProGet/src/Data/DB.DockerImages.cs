using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Local (and, with isCachedIndicator null or set, cached) tagged images of the feeds in
    /// Feed_Ids_Csv whose repository name contains Search_Text, one page in the given order.
    /// </summary>
    public static IList<Tables.DockerRepositoryTags_Extended> DockerImages_GetLocalImages(string Feed_Ids_Csv, string Search_Text, YNIndicator? isCachedIndicator, string OrderBy_Name, YNIndicator? Descending_Indicator, int? Skip_Count, int? Take_Count)
        => Context.Default.DockerImages_GetLocalImages(Feed_Ids_Csv, Search_Text, isCachedIndicator, OrderBy_Name, Descending_Indicator, Skip_Count, Take_Count).ToList();

    /// <summary>
    /// Images whose layers the image starts with, and the tags of those images.
    /// </summary>
    public static Outputs.DockerImages_GetPotentialBaseImages DockerImages_GetPotentialBaseImages(int? DockerImage_Id)
        => Context.Default.DockerImages_GetPotentialBaseImages(DockerImage_Id);

    public static int DockerImages_CreateImage(int? feedId = null, string repositoryName = null, string tag = null, string manifestDigest = null, byte[] manifestJsonBytes = null, YNIndicator? cached_Indicator = null, int? containerConfigBlob_Id = null, int? downloadCount = null, DateTime? published_Date = null, string canonicalTagName = null, int? DockerImage_Id = null)
        => Context.Default.DockerImages_CreateImage(feedId, repositoryName, tag, manifestDigest, manifestJsonBytes, cached_Indicator, containerConfigBlob_Id, downloadCount, published_Date, canonicalTagName, DockerImage_Id);

    /// <summary>
    /// Same parameters, defaults and procedure as DockerImages_CreateImage. A change to one
    /// signature has to be made in the other, in both Context methods and in ArgFactory.
    /// </summary>
    public static Task<int> DockerImages_CreateImageAsync(int? feedId = null, string repositoryName = null, string tag = null, string manifestDigest = null, byte[] manifestJsonBytes = null, YNIndicator? cached_Indicator = null, int? containerConfigBlob_Id = null, int? downloadCount = null, DateTime? published_Date = null, string canonicalTagName = null, int? DockerImage_Id = null)
        => Context.Default.DockerImages_CreateImageAsync(feedId, repositoryName, tag, manifestDigest, manifestJsonBytes, cached_Indicator, containerConfigBlob_Id, downloadCount, published_Date, canonicalTagName, DockerImage_Id);

    public static void DockerImages_CreateOrUpdateRepository(int? feedId, string repository_Name = null, string repositoryIcon_Url = null, string shortDescription_Text = null, string fullDescription_Text = null, DateTime? modified_Date = null, int? repositoryId = null)
        => Context.Default.DockerImages_CreateOrUpdateRepository(feedId, repository_Name, repositoryIcon_Url, shortDescription_Text, fullDescription_Text, modified_Date, repositoryId);

    public static Task DockerImages_CreateOrUpdateRepositoryAsync(int? feedId, string repository_Name = null, string repositoryIcon_Url = null, string shortDescription_Text = null, string fullDescription_Text = null, DateTime? modified_Date = null, int? repositoryId = null)
        => Context.Default.DockerImages_CreateOrUpdateRepositoryAsync(feedId, repository_Name, repositoryIcon_Url, shortDescription_Text, fullDescription_Text, modified_Date, repositoryId);

    /// <summary>
    /// The repository is named by feed and name, and the image by digest. DockerImages_SetTag
    /// instead takes repository and image ids.
    /// </summary>
    public static void DockerImages_CreateOrUpdateTag(int? Feed_Id, string Repository_Name, string Tag_Name, string Image_Digest, string Comments_Text, DateTime? Created_Date)
        => Context.Default.DockerImages_CreateOrUpdateTag(Feed_Id, Repository_Name, Tag_Name, Image_Digest, Comments_Text, Created_Date);

    public static Task DockerImages_CreateOrUpdateTagAsync(int? Feed_Id, string Repository_Name, string Tag_Name, string Image_Digest, string Comments_Text, DateTime? Created_Date)
        => Context.Default.DockerImages_CreateOrUpdateTagAsync(Feed_Id, Repository_Name, Tag_Name, Image_Digest, Comments_Text, Created_Date);

    /// <summary>
    /// Takes a repository id, while the tag and image deletes take a feed id plus repository name.
    /// </summary>
    public static void DockerImages_DeleteRepository(int? DockerRepository_Id)
        => Context.Default.DockerImages_DeleteRepository(DockerRepository_Id);

    public static Task DockerImages_DeleteRepositoryAsync(int? DockerRepository_Id)
        => Context.Default.DockerImages_DeleteRepositoryAsync(DockerRepository_Id);

    public static Task DockerImages_DeleteImageAsync(int? Feed_Id, string Repository_Name, string DockerImage_Digest)
        => Context.Default.DockerImages_DeleteImageAsync(Feed_Id, Repository_Name, DockerImage_Digest);

    public static void DockerImages_DeleteTag(int? Feed_Id, string Repository_Name, string Tag_Name)
        => Context.Default.DockerImages_DeleteTag(Feed_Id, Repository_Name, Tag_Name);

    public static Task DockerImages_DeleteTagAsync(int? Feed_Id, string Repository_Name, string Tag_Name)
        => Context.Default.DockerImages_DeleteTagAsync(Feed_Id, Repository_Name, Tag_Name);

    /// <summary>
    /// The sync list readers call ToList on the sequence Context returns, so every row is read
    /// before the method returns. The async twins get an IList from ExecuteTableAsync and pass it
    /// on unchanged.
    /// </summary>
    public static IList<Tables.DockerImages> DockerImages_GetEdgeNodeData(int? Feed_Id)
        => Context.Default.DockerImages_GetEdgeNodeData(Feed_Id).ToList();

    public static Task<IList<Tables.DockerImages>> DockerImages_GetEdgeNodeDataAsync(int? Feed_Id)
        => Context.Default.DockerImages_GetEdgeNodeDataAsync(Feed_Id);

    /// <summary>
    /// Returns a single row. What comes back when no image matches is up to ExecuteRow, not this
    /// wrapper.
    /// </summary>
    public static Tables.DockerImages_Extended DockerImages_GetImage(int? Feed_Id, string Repository_Name, string Image_Digest)
        => Context.Default.DockerImages_GetImage(Feed_Id, Repository_Name, Image_Digest);

    public static Task<Tables.DockerImages_Extended> DockerImages_GetImageAsync(int? Feed_Id, string Repository_Name, string Image_Digest)
        => Context.Default.DockerImages_GetImageAsync(Feed_Id, Repository_Name, Image_Digest);

    /// <summary>
    /// Looks up by id alone, with no feed or repository scope.
    /// </summary>
    public static Tables.DockerImages_Extended DockerImages_GetImageById(int? DockerImage_Id)
        => Context.Default.DockerImages_GetImageById(DockerImage_Id);

    public static Task<Tables.DockerImages_Extended> DockerImages_GetImageByIdAsync(int? DockerImage_Id)
        => Context.Default.DockerImages_GetImageByIdAsync(DockerImage_Id);

    /// <summary>
    /// Returns a list rather than one row, so callers must handle zero, one or several images for
    /// the same digest within a feed.
    /// </summary>
    public static IList<Tables.DockerImages_Extended> DockerImages_GetImageFromDigest(int? Feed_Id, string Image_Digest)
        => Context.Default.DockerImages_GetImageFromDigest(Feed_Id, Image_Digest).ToList();

    public static Task<IList<Tables.DockerImages_Extended>> DockerImages_GetImageFromDigestAsync(int? Feed_Id, string Image_Digest)
        => Context.Default.DockerImages_GetImageFromDigestAsync(Feed_Id, Image_Digest);

    public static IList<Tables.DockerImageLayers_Extended> DockerImages_GetImageLayers(int? DockerImage_Id)
        => Context.Default.DockerImages_GetImageLayers(DockerImage_Id).ToList();

    public static Task<IList<Tables.DockerImageLayers_Extended>> DockerImages_GetImageLayersAsync(int? DockerImage_Id)
        => Context.Default.DockerImages_GetImageLayersAsync(DockerImage_Id);

    public static IList<Tables.DockerImages_Packages> DockerImages_GetImagePackages(int? Image_Id)
        => Context.Default.DockerImages_GetImagePackages(Image_Id).ToList();

    public static Task<IList<Tables.DockerImages_Packages>> DockerImages_GetImagePackagesAsync(int? Image_Id)
        => Context.Default.DockerImages_GetImagePackagesAsync(Image_Id);

    /// <summary>
    /// Repository_Name and imageDigest default to null, so a call with only feedId sends null for
    /// both. The procedure decides what a null filter means.
    /// </summary>
    public static IList<Tables.DockerImages_Extended> DockerImages_GetImages(int? feedId, string Repository_Name = null, string imageDigest = null)
        => Context.Default.DockerImages_GetImages(feedId, Repository_Name, imageDigest).ToList();

    public static Task<IList<Tables.DockerImages_Extended>> DockerImages_GetImagesAsync(int? feedId, string Repository_Name = null, string imageDigest = null)
        => Context.Default.DockerImages_GetImagesAsync(feedId, Repository_Name, imageDigest);

    /// <summary>
    /// Both filters default to null, so a bare call sends neither a feed nor a name.
    /// </summary>
    public static IList<Tables.DockerRepositories_Extended> DockerImages_GetRepositories(int? Feed_Id = null, string Repository_Name = null)
        => Context.Default.DockerImages_GetRepositories(Feed_Id, Repository_Name).ToList();

    public static Task<IList<Tables.DockerRepositories_Extended>> DockerImages_GetRepositoriesAsync(int? Feed_Id = null, string Repository_Name = null)
        => Context.Default.DockerImages_GetRepositoriesAsync(Feed_Id, Repository_Name);

    public static Tables.DockerRepositories_Extended DockerImages_GetRepository(int? Repository_Id)
        => Context.Default.DockerImages_GetRepository(Repository_Id);

    public static Task<Tables.DockerRepositories_Extended> DockerImages_GetRepositoryAsync(int? Repository_Id)
        => Context.Default.DockerImages_GetRepositoryAsync(Repository_Id);

    /// <summary>
    /// Looks up by feed plus name. For the id-based lookup use DockerImages_GetRepository.
    /// </summary>
    public static Tables.DockerRepositories_Extended DockerImages_GetRepositoryByName(int? Feed_Id, string Repository_Name)
        => Context.Default.DockerImages_GetRepositoryByName(Feed_Id, Repository_Name);

    public static Task<Tables.DockerRepositories_Extended> DockerImages_GetRepositoryByNameAsync(int? Feed_Id, string Repository_Name)
        => Context.Default.DockerImages_GetRepositoryByNameAsync(Feed_Id, Repository_Name);

    /// <summary>
    /// Image and tag retention data come from separate procedures in separate executions. The two
    /// lists can reflect different moments if the feed changes between the calls.
    /// </summary>
    public static IList<Tables.DockerImages_Retention> DockerImages_GetRetentionDataImages(int? Feed_Id)
        => Context.Default.DockerImages_GetRetentionDataImages(Feed_Id).ToList();

    public static Task<IList<Tables.DockerImages_Retention>> DockerImages_GetRetentionDataImagesAsync(int? Feed_Id)
        => Context.Default.DockerImages_GetRetentionDataImagesAsync(Feed_Id);

    public static IList<Tables.DockerRepositoryTags_Retention> DockerImages_GetRetentionDataTags(int? Feed_Id)
        => Context.Default.DockerImages_GetRetentionDataTags(Feed_Id).ToList();

    public static Task<IList<Tables.DockerRepositoryTags_Retention>> DockerImages_GetRetentionDataTagsAsync(int? Feed_Id)
        => Context.Default.DockerImages_GetRetentionDataTagsAsync(Feed_Id);

    public static Tables.DockerRepositoryTags_Extended DockerImages_GetTag(int? Feed_Id, string Repository_Name, string Tag_Name)
        => Context.Default.DockerImages_GetTag(Feed_Id, Repository_Name, Tag_Name);

    public static Task<Tables.DockerRepositoryTags_Extended> DockerImages_GetTagAsync(int? Feed_Id, string Repository_Name, string Tag_Name)
        => Context.Default.DockerImages_GetTagAsync(Feed_Id, Repository_Name, Tag_Name);

    public static IList<Tables.DockerRepositoryTags_Extended> DockerImages_GetTags(int? Feed_Id, string Repository_Name)
        => Context.Default.DockerImages_GetTags(Feed_Id, Repository_Name).ToList();

    public static Task<IList<Tables.DockerRepositoryTags_Extended>> DockerImages_GetTagsAsync(int? Feed_Id, string Repository_Name)
        => Context.Default.DockerImages_GetTagsAsync(Feed_Id, Repository_Name);

    /// <summary>
    /// A list, because one image id can carry several tags.
    /// </summary>
    public static IList<Tables.DockerRepositoryTags_Extended> DockerImages_GetTagsForImage(int? DockerImage_Id)
        => Context.Default.DockerImages_GetTagsForImage(DockerImage_Id).ToList();

    public static Task<IList<Tables.DockerRepositoryTags_Extended>> DockerImages_GetTagsForImageAsync(int? DockerImage_Id)
        => Context.Default.DockerImages_GetTagsForImageAsync(DockerImage_Id);

    /// <summary>
    /// Each call is one procedure execution, so counting N downloads costs N round trips.
    /// </summary>
    public static void DockerImages_IncrementDownloadCount(int? Feed_Id, string Repository_Name, string Image_Digest)
        => Context.Default.DockerImages_IncrementDownloadCount(Feed_Id, Repository_Name, Image_Digest);

    public static Task DockerImages_IncrementDownloadCountAsync(int? Feed_Id, string Repository_Name, string Image_Digest)
        => Context.Default.DockerImages_IncrementDownloadCountAsync(Feed_Id, Repository_Name, Image_Digest);

    /// <summary>
    /// The canonical tag is given by name, not by a tag id.
    /// </summary>
    public static void DockerImages_SetCanonicalTag(int? DockerImage_Id, string Tag_Name)
        => Context.Default.DockerImages_SetCanonicalTag(DockerImage_Id, Tag_Name);

    public static Task DockerImages_SetCanonicalTagAsync(int? DockerImage_Id, string Tag_Name)
        => Context.Default.DockerImages_SetCanonicalTagAsync(DockerImage_Id, Tag_Name);

    /// <summary>
    /// Published_Date is nullable and passed through as given, so a null reaches the procedure as a
    /// null parameter.
    /// </summary>
    public static void DockerImages_SetPublishedDate(int? Feed_Id, string Repository_Name, string Image_Digest, DateTime? Published_Date)
        => Context.Default.DockerImages_SetPublishedDate(Feed_Id, Repository_Name, Image_Digest, Published_Date);

    public static Task DockerImages_SetPublishedDateAsync(int? Feed_Id, string Repository_Name, string Image_Digest, DateTime? Published_Date)
        => Context.Default.DockerImages_SetPublishedDateAsync(Feed_Id, Repository_Name, Image_Digest, Published_Date);

    /// <summary>
    /// The only tag writer here that records the acting user. When CreatedBy_User_Name is left at
    /// its default, null is sent.
    /// </summary>
    public static void DockerImages_SetTag(int? DockerRepository_Id, int? DockerImage_Id, string Tag_Name, string Comments_Text, string CreatedBy_User_Name = null)
        => Context.Default.DockerImages_SetTag(DockerRepository_Id, DockerImage_Id, Tag_Name, Comments_Text, CreatedBy_User_Name);

    public static Task DockerImages_SetTagAsync(int? DockerRepository_Id, int? DockerImage_Id, string Tag_Name, string Comments_Text, string CreatedBy_User_Name = null)
        => Context.Default.DockerImages_SetTagAsync(DockerRepository_Id, DockerImage_Id, Tag_Name, Comments_Text, CreatedBy_User_Name);

    partial class Context
    {
        /// <summary>
        /// Returns EnumerateTable's sequence unchanged. DB.DockerImages_GetLocalImages is the layer
        /// that materializes it with ToList.
        /// </summary>
        public IEnumerable<Tables.DockerRepositoryTags_Extended> DockerImages_GetLocalImages(string Feed_Ids_Csv, string Search_Text, YNIndicator? isCachedIndicator, string OrderBy_Name, YNIndicator? Descending_Indicator, int? Skip_Count, int? Take_Count)
        {
            return this.EnumerateTable<Tables.DockerRepositoryTags_Extended>("DockerImages_GetLocalImages", ArgFactory.DockerImages_GetLocalImages(Feed_Ids_Csv, Search_Text, isCachedIndicator, OrderBy_Name, Descending_Indicator, Skip_Count, Take_Count));
        }
        /// <summary>
        /// Result sets in order: potential base images, then their tags.
        /// </summary>
        public Outputs.DockerImages_GetPotentialBaseImages DockerImages_GetPotentialBaseImages(int? DockerImage_Id)
        {
            // Kept in a local rather than built inline, because CopyOutputValues needs this same
            // array after the reads.
            var args = ArgFactory.DockerImages_GetPotentialBaseImages(DockerImage_Id);
            // MultipleResults lets the procedure's result sets be read one after another. The
            // using disposes results when the method returns, after outputs has been filled.
            using var results = this.Execute("DockerImages_GetPotentialBaseImages", args, DatabaseCommandReturnType.MultipleResults);
            // Each ReadAndAdvance reads the current result set and moves to the next one. C# runs
            // object initializer assignments in textual order, so these lines must follow the
            // order in which the procedure returns its sets. Swapping them would map tag rows onto
            // base-image rows.
            var outputs = new Outputs.DockerImages_GetPotentialBaseImages
            {
                DockerImages_PotentialBaseImages = ReadAndAdvance<Tables.DockerImages_PotentialBaseImages>(results),
                DockerRepositoryTags_Extended = ReadAndAdvance<Tables.DockerRepositoryTags_Extended>(results)
            };
            // Called only after every result set has been read. With ADO.NET data readers, output
            // parameter values are not filled in until the results have been consumed.
            results.CopyOutputValues(args);
            return outputs;
        }
        /// <summary>
        /// Reads the procedure's four result sets in order: repositories, images, tags, blobs.
        /// </summary>
        public Outputs.DockerImages_GetFeedSyncData DockerImages_GetFeedSyncData(int? Feed_Id)
        {
            var args = ArgFactory.DockerImages_GetFeedSyncData(Feed_Id);
            using var results = this.Execute("DockerImages_GetFeedSyncData", args, DatabaseCommandReturnType.MultipleResults);
            // Sets are matched to properties purely by position. A set added to the procedure
            // anywhere but the end would shift every later mapping onto the wrong row type.
            var outputs = new Outputs.DockerImages_GetFeedSyncData
            {
                DockerRepositories = ReadAndAdvance<Tables.DockerRepositories>(results),
                DockerImages = ReadAndAdvance<Tables.DockerImages>(results),
                DockerRepositoryTags = ReadAndAdvance<Tables.DockerRepositoryTags>(results),
                DockerBlobs = ReadAndAdvance<Tables.DockerBlobs>(results)
            };
            // Same rule as in DockerImages_GetPotentialBaseImages: read every set first, then copy
            // output values.
            results.CopyOutputValues(args);
            return outputs;
        }
        public int DockerImages_CreateImage(int? feedId = null, string repositoryName = null, string tag = null, string manifestDigest = null, byte[] manifestJsonBytes = null, YNIndicator? cached_Indicator = null, int? containerConfigBlob_Id = null, int? downloadCount = null, DateTime? published_Date = null, string canonicalTagName = null, int? DockerImage_Id = null)
        {
            return this.ExecuteScalar<int>("DockerImages_CreateImage", ArgFactory.DockerImages_CreateImage(feedId, repositoryName, tag, manifestDigest, manifestJsonBytes, cached_Indicator, containerConfigBlob_Id, downloadCount, published_Date, canonicalTagName, DockerImage_Id), 10);
        }
        /// <summary>
        /// Same procedure, arguments and trailing 10 as the sync form. Keep the two equal when
        /// changing either.
        /// </summary>
        public Task<int> DockerImages_CreateImageAsync(int? feedId = null, string repositoryName = null, string tag = null, string manifestDigest = null, byte[] manifestJsonBytes = null, YNIndicator? cached_Indicator = null, int? containerConfigBlob_Id = null, int? downloadCount = null, DateTime? published_Date = null, string canonicalTagName = null, int? DockerImage_Id = null)
        {
            return this.ExecuteScalarAsync<int>("DockerImages_CreateImage", ArgFactory.DockerImages_CreateImage(feedId, repositoryName, tag, manifestDigest, manifestJsonBytes, cached_Indicator, containerConfigBlob_Id, downloadCount, published_Date, canonicalTagName, DockerImage_Id), 10);
        }
        /// <summary>
        /// Void, so anything ExecuteNonQuery returns is discarded. The caller learns nothing about
        /// whether a repository was created or updated.
        /// </summary>
        public void DockerImages_CreateOrUpdateRepository(int? feedId, string repository_Name = null, string repositoryIcon_Url = null, string shortDescription_Text = null, string fullDescription_Text = null, DateTime? modified_Date = null, int? repositoryId = null)
        {
            this.ExecuteNonQuery("DockerImages_CreateOrUpdateRepository", ArgFactory.DockerImages_CreateOrUpdateRepository(feedId, repository_Name, repositoryIcon_Url, shortDescription_Text, fullDescription_Text, modified_Date, repositoryId));
        }
        public Task DockerImages_CreateOrUpdateRepositoryAsync(int? feedId, string repository_Name = null, string repositoryIcon_Url = null, string shortDescription_Text = null, string fullDescription_Text = null, DateTime? modified_Date = null, int? repositoryId = null)
        {
            return this.ExecuteNonQueryAsync("DockerImages_CreateOrUpdateRepository", ArgFactory.DockerImages_CreateOrUpdateRepository(feedId, repository_Name, repositoryIcon_Url, shortDescription_Text, fullDescription_Text, modified_Date, repositoryId));
        }
        /// <summary>
        /// Names the image by digest within a repository of a feed. DockerImages_CreateTag names it
        /// by image id.
        /// </summary>
        public void DockerImages_CreateOrUpdateTag(int? Feed_Id, string Repository_Name, string Tag_Name, string Image_Digest, string Comments_Text, DateTime? Created_Date)
        {
            this.ExecuteNonQuery("DockerImages_CreateOrUpdateTag", ArgFactory.DockerImages_CreateOrUpdateTag(Feed_Id, Repository_Name, Tag_Name, Image_Digest, Comments_Text, Created_Date));
        }
        public Task DockerImages_CreateOrUpdateTagAsync(int? Feed_Id, string Repository_Name, string Tag_Name, string Image_Digest, string Comments_Text, DateTime? Created_Date)
        {
            return this.ExecuteNonQueryAsync("DockerImages_CreateOrUpdateTag", ArgFactory.DockerImages_CreateOrUpdateTag(Feed_Id, Repository_Name, Tag_Name, Image_Digest, Comments_Text, Created_Date));
        }
        /// <summary>
        /// Addresses the image only by id. No feed or repository name is sent.
        /// </summary>
        public void DockerImages_CreateTag(int? DockerImage_Id, string Tag_Name, string Comments_Text)
        {
            this.ExecuteNonQuery("DockerImages_CreateTag", ArgFactory.DockerImages_CreateTag(DockerImage_Id, Tag_Name, Comments_Text));
        }
        public Task DockerImages_CreateTagAsync(int? DockerImage_Id, string Tag_Name, string Comments_Text)
        {
            return this.ExecuteNonQueryAsync("DockerImages_CreateTag", ArgFactory.DockerImages_CreateTag(DockerImage_Id, Tag_Name, Comments_Text));
        }
        public Task DockerImages_DeleteImageAsync(int? Feed_Id, string Repository_Name, string DockerImage_Digest)
        {
            return this.ExecuteNonQueryAsync("DockerImages_DeleteImage", ArgFactory.DockerImages_DeleteImage(Feed_Id, Repository_Name, DockerImage_Digest));
        }
        public void DockerImages_DeleteRepository(int? DockerRepository_Id)
        {
            this.ExecuteNonQuery("DockerImages_DeleteRepository", ArgFactory.DockerImages_DeleteRepository(DockerRepository_Id));
        }
        public Task DockerImages_DeleteRepositoryAsync(int? DockerRepository_Id)
        {
            return this.ExecuteNonQueryAsync("DockerImages_DeleteRepository", ArgFactory.DockerImages_DeleteRepository(DockerRepository_Id));
        }
        public void DockerImages_DeleteTag(int? Feed_Id, string Repository_Name, string Tag_Name)
        {
            this.ExecuteNonQuery("DockerImages_DeleteTag", ArgFactory.DockerImages_DeleteTag(Feed_Id, Repository_Name, Tag_Name));
        }
        public Task DockerImages_DeleteTagAsync(int? Feed_Id, string Repository_Name, string Tag_Name)
        {
            return this.ExecuteNonQueryAsync("DockerImages_DeleteTag", ArgFactory.DockerImages_DeleteTag(Feed_Id, Repository_Name, Tag_Name));
        }
        /// <summary>
        /// The sync form reads through EnumerateTable and the async form through ExecuteTableAsync.
        /// Both send the same procedure name and arguments, so a rename must touch both strings.
        /// </summary>
        public IEnumerable<Tables.DockerImages> DockerImages_GetEdgeNodeData(int? Feed_Id)
        {
            return this.EnumerateTable<Tables.DockerImages>("DockerImages_GetEdgeNodeData", ArgFactory.DockerImages_GetEdgeNodeData(Feed_Id));
        }
        public Task<IList<Tables.DockerImages>> DockerImages_GetEdgeNodeDataAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.DockerImages>("DockerImages_GetEdgeNodeData", ArgFactory.DockerImages_GetEdgeNodeData(Feed_Id));
        }
        /// <summary>
        /// The procedure name appears as a literal in both the sync and async form. A typo in
        /// either fails only at run time, when the database cannot find the procedure.
        /// </summary>
        public Tables.DockerImages_Extended DockerImages_GetImage(int? Feed_Id, string Repository_Name, string Image_Digest)
        {
            return this.ExecuteRow<Tables.DockerImages_Extended>("DockerImages_GetImage", ArgFactory.DockerImages_GetImage(Feed_Id, Repository_Name, Image_Digest));
        }
        public Task<Tables.DockerImages_Extended> DockerImages_GetImageAsync(int? Feed_Id, string Repository_Name, string Image_Digest)
        {
            return this.ExecuteRowAsync<Tables.DockerImages_Extended>("DockerImages_GetImage", ArgFactory.DockerImages_GetImage(Feed_Id, Repository_Name, Image_Digest));
        }
        public Tables.DockerImages_Extended DockerImages_GetImageById(int? DockerImage_Id)
        {
            return this.ExecuteRow<Tables.DockerImages_Extended>("DockerImages_GetImageById", ArgFactory.DockerImages_GetImageById(DockerImage_Id));
        }
        public Task<Tables.DockerImages_Extended> DockerImages_GetImageByIdAsync(int? DockerImage_Id)
        {
            return this.ExecuteRowAsync<Tables.DockerImages_Extended>("DockerImages_GetImageById", ArgFactory.DockerImages_GetImageById(DockerImage_Id));
        }
        /// <summary>
        /// Returns every matching row, so a digest shared by several images in the feed yields
        /// several entries.
        /// </summary>
        public IEnumerable<Tables.DockerImages_Extended> DockerImages_GetImageFromDigest(int? Feed_Id, string Image_Digest)
        {
            return this.EnumerateTable<Tables.DockerImages_Extended>("DockerImages_GetImageFromDigest", ArgFactory.DockerImages_GetImageFromDigest(Feed_Id, Image_Digest));
        }
        public Task<IList<Tables.DockerImages_Extended>> DockerImages_GetImageFromDigestAsync(int? Feed_Id, string Image_Digest)
        {
            return this.ExecuteTableAsync<Tables.DockerImages_Extended>("DockerImages_GetImageFromDigest", ArgFactory.DockerImages_GetImageFromDigest(Feed_Id, Image_Digest));
        }
        public IEnumerable<Tables.DockerImageLayers_Extended> DockerImages_GetImageLayers(int? DockerImage_Id)
        {
            return this.EnumerateTable<Tables.DockerImageLayers_Extended>("DockerImages_GetImageLayers", ArgFactory.DockerImages_GetImageLayers(DockerImage_Id));
        }
        public Task<IList<Tables.DockerImageLayers_Extended>> DockerImages_GetImageLayersAsync(int? DockerImage_Id)
        {
            return this.ExecuteTableAsync<Tables.DockerImageLayers_Extended>("DockerImages_GetImageLayers", ArgFactory.DockerImages_GetImageLayers(DockerImage_Id));
        }
        public IEnumerable<Tables.DockerImages_Packages> DockerImages_GetImagePackages(int? Image_Id)
        {
            return this.EnumerateTable<Tables.DockerImages_Packages>("DockerImages_GetImagePackages", ArgFactory.DockerImages_GetImagePackages(Image_Id));
        }
        public Task<IList<Tables.DockerImages_Packages>> DockerImages_GetImagePackagesAsync(int? Image_Id)
        {
            return this.ExecuteTableAsync<Tables.DockerImages_Packages>("DockerImages_GetImagePackages", ArgFactory.DockerImages_GetImagePackages(Image_Id));
        }
        /// <summary>
        /// Filters beyond the feed are optional and are sent as null when omitted.
        /// </summary>
        public IEnumerable<Tables.DockerImages_Extended> DockerImages_GetImages(int? feedId, string Repository_Name = null, string imageDigest = null)
        {
            return this.EnumerateTable<Tables.DockerImages_Extended>("DockerImages_GetImages", ArgFactory.DockerImages_GetImages(feedId, Repository_Name, imageDigest));
        }
        public Task<IList<Tables.DockerImages_Extended>> DockerImages_GetImagesAsync(int? feedId, string Repository_Name = null, string imageDigest = null)
        {
            return this.ExecuteTableAsync<Tables.DockerImages_Extended>("DockerImages_GetImages", ArgFactory.DockerImages_GetImages(feedId, Repository_Name, imageDigest));
        }
        public IEnumerable<Tables.DockerRepositories_Extended> DockerImages_GetRepositories(int? Feed_Id = null, string Repository_Name = null)
        {
            return this.EnumerateTable<Tables.DockerRepositories_Extended>("DockerImages_GetRepositories", ArgFactory.DockerImages_GetRepositories(Feed_Id, Repository_Name));
        }
        public Task<IList<Tables.DockerRepositories_Extended>> DockerImages_GetRepositoriesAsync(int? Feed_Id = null, string Repository_Name = null)
        {
            return this.ExecuteTableAsync<Tables.DockerRepositories_Extended>("DockerImages_GetRepositories", ArgFactory.DockerImages_GetRepositories(Feed_Id, Repository_Name));
        }
        public Tables.DockerRepositories_Extended DockerImages_GetRepository(int? Repository_Id)
        {
            return this.ExecuteRow<Tables.DockerRepositories_Extended>("DockerImages_GetRepository", ArgFactory.DockerImages_GetRepository(Repository_Id));
        }
        public Task<Tables.DockerRepositories_Extended> DockerImages_GetRepositoryAsync(int? Repository_Id)
        {
            return this.ExecuteRowAsync<Tables.DockerRepositories_Extended>("DockerImages_GetRepository", ArgFactory.DockerImages_GetRepository(Repository_Id));
        }
        public Tables.DockerRepositories_Extended DockerImages_GetRepositoryByName(int? Feed_Id, string Repository_Name)
        {
            return this.ExecuteRow<Tables.DockerRepositories_Extended>("DockerImages_GetRepositoryByName", ArgFactory.DockerImages_GetRepositoryByName(Feed_Id, Repository_Name));
        }
        public Task<Tables.DockerRepositories_Extended> DockerImages_GetRepositoryByNameAsync(int? Feed_Id, string Repository_Name)
        {
            return this.ExecuteRowAsync<Tables.DockerRepositories_Extended>("DockerImages_GetRepositoryByName", ArgFactory.DockerImages_GetRepositoryByName(Feed_Id, Repository_Name));
        }
        public IEnumerable<Tables.DockerImages_Retention> DockerImages_GetRetentionDataImages(int? Feed_Id)
        {
            return this.EnumerateTable<Tables.DockerImages_Retention>("DockerImages_GetRetentionDataImages", ArgFactory.DockerImages_GetRetentionDataImages(Feed_Id));
        }
        public Task<IList<Tables.DockerImages_Retention>> DockerImages_GetRetentionDataImagesAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.DockerImages_Retention>("DockerImages_GetRetentionDataImages", ArgFactory.DockerImages_GetRetentionDataImages(Feed_Id));
        }
        public IEnumerable<Tables.DockerRepositoryTags_Retention> DockerImages_GetRetentionDataTags(int? Feed_Id)
        {
            return this.EnumerateTable<Tables.DockerRepositoryTags_Retention>("DockerImages_GetRetentionDataTags", ArgFactory.DockerImages_GetRetentionDataTags(Feed_Id));
        }
        public Task<IList<Tables.DockerRepositoryTags_Retention>> DockerImages_GetRetentionDataTagsAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.DockerRepositoryTags_Retention>("DockerImages_GetRetentionDataTags", ArgFactory.DockerImages_GetRetentionDataTags(Feed_Id));
        }
        /// <summary>
        /// Returns one tag row. Which row comes back if the procedure returns more than one is up
        /// to ExecuteRow.
        /// </summary>
        public Tables.DockerRepositoryTags_Extended DockerImages_GetTag(int? Feed_Id, string Repository_Name, string Tag_Name)
        {
            return this.ExecuteRow<Tables.DockerRepositoryTags_Extended>("DockerImages_GetTag", ArgFactory.DockerImages_GetTag(Feed_Id, Repository_Name, Tag_Name));
        }
        public Task<Tables.DockerRepositoryTags_Extended> DockerImages_GetTagAsync(int? Feed_Id, string Repository_Name, string Tag_Name)
        {
            return this.ExecuteRowAsync<Tables.DockerRepositoryTags_Extended>("DockerImages_GetTag", ArgFactory.DockerImages_GetTag(Feed_Id, Repository_Name, Tag_Name));
        }
        public IEnumerable<Tables.DockerRepositoryTags_Extended> DockerImages_GetTags(int? Feed_Id, string Repository_Name)
        {
            return this.EnumerateTable<Tables.DockerRepositoryTags_Extended>("DockerImages_GetTags", ArgFactory.DockerImages_GetTags(Feed_Id, Repository_Name));
        }
        public Task<IList<Tables.DockerRepositoryTags_Extended>> DockerImages_GetTagsAsync(int? Feed_Id, string Repository_Name)
        {
            return this.ExecuteTableAsync<Tables.DockerRepositoryTags_Extended>("DockerImages_GetTags", ArgFactory.DockerImages_GetTags(Feed_Id, Repository_Name));
        }
        public IEnumerable<Tables.DockerRepositoryTags_Extended> DockerImages_GetTagsForImage(int? DockerImage_Id)
        {
            return this.EnumerateTable<Tables.DockerRepositoryTags_Extended>("DockerImages_GetTagsForImage", ArgFactory.DockerImages_GetTagsForImage(DockerImage_Id));
        }
        public Task<IList<Tables.DockerRepositoryTags_Extended>> DockerImages_GetTagsForImageAsync(int? DockerImage_Id)
        {
            return this.ExecuteTableAsync<Tables.DockerRepositoryTags_Extended>("DockerImages_GetTagsForImage", ArgFactory.DockerImages_GetTagsForImage(DockerImage_Id));
        }
        public void DockerImages_IncrementDownloadCount(int? Feed_Id, string Repository_Name, string Image_Digest)
        {
            this.ExecuteNonQuery("DockerImages_IncrementDownloadCount", ArgFactory.DockerImages_IncrementDownloadCount(Feed_Id, Repository_Name, Image_Digest));
        }
        public Task DockerImages_IncrementDownloadCountAsync(int? Feed_Id, string Repository_Name, string Image_Digest)
        {
            return this.ExecuteNonQueryAsync("DockerImages_IncrementDownloadCount", ArgFactory.DockerImages_IncrementDownloadCount(Feed_Id, Repository_Name, Image_Digest));
        }
        /// <summary>
        /// Takes only the image id.
        /// </summary>
        public void DockerImages_PullCached(int? DockerImage_Id)
        {
            this.ExecuteNonQuery("DockerImages_PullCached", ArgFactory.DockerImages_PullCached(DockerImage_Id));
        }
        public Task DockerImages_PullCachedAsync(int? DockerImage_Id)
        {
            return this.ExecuteNonQueryAsync("DockerImages_PullCached", ArgFactory.DockerImages_PullCached(DockerImage_Id));
        }
        public void DockerImages_SetCanonicalTag(int? DockerImage_Id, string Tag_Name)
        {
            this.ExecuteNonQuery("DockerImages_SetCanonicalTag", ArgFactory.DockerImages_SetCanonicalTag(DockerImage_Id, Tag_Name));
        }
        public Task DockerImages_SetCanonicalTagAsync(int? DockerImage_Id, string Tag_Name)
        {
            return this.ExecuteNonQueryAsync("DockerImages_SetCanonicalTag", ArgFactory.DockerImages_SetCanonicalTag(DockerImage_Id, Tag_Name));
        }
        /// <summary>
        /// Both CSV strings are sent exactly as given. Entries are not split, counted or matched by
        /// position on this side.
        /// </summary>
        public void DockerImages_SetData(int? Image_Id, string LayerDigests_Csv, string LayerMediaTypes_Csv, YNIndicator? UseCommonBlobStorage, string Config_Digest, string ConfigMediaType_Name, string ImageType_Code)
        {
            this.ExecuteNonQuery("DockerImages_SetData", ArgFactory.DockerImages_SetData(Image_Id, LayerDigests_Csv, LayerMediaTypes_Csv, UseCommonBlobStorage, Config_Digest, ConfigMediaType_Name, ImageType_Code));
        }
        public Task DockerImages_SetDataAsync(int? Image_Id, string LayerDigests_Csv, string LayerMediaTypes_Csv, YNIndicator? UseCommonBlobStorage, string Config_Digest, string ConfigMediaType_Name, string ImageType_Code)
        {
            return this.ExecuteNonQueryAsync("DockerImages_SetData", ArgFactory.DockerImages_SetData(Image_Id, LayerDigests_Csv, LayerMediaTypes_Csv, UseCommonBlobStorage, Config_Digest, ConfigMediaType_Name, ImageType_Code));
        }
        public void DockerImages_SetPublishedDate(int? Feed_Id, string Repository_Name, string Image_Digest, DateTime? Published_Date)
        {
            this.ExecuteNonQuery("DockerImages_SetPublishedDate", ArgFactory.DockerImages_SetPublishedDate(Feed_Id, Repository_Name, Image_Digest, Published_Date));
        }
        public Task DockerImages_SetPublishedDateAsync(int? Feed_Id, string Repository_Name, string Image_Digest, DateTime? Published_Date)
        {
            return this.ExecuteNonQueryAsync("DockerImages_SetPublishedDate", ArgFactory.DockerImages_SetPublishedDate(Feed_Id, Repository_Name, Image_Digest, Published_Date));
        }
        /// <summary>
        /// Identifies both repository and image by id, unlike DockerImages_CreateOrUpdateTag, which
        /// uses names and a digest.
        /// </summary>
        public void DockerImages_SetTag(int? DockerRepository_Id, int? DockerImage_Id, string Tag_Name, string Comments_Text, string CreatedBy_User_Name = null)
        {
            this.ExecuteNonQuery("DockerImages_SetTag", ArgFactory.DockerImages_SetTag(DockerRepository_Id, DockerImage_Id, Tag_Name, Comments_Text, CreatedBy_User_Name));
        }
        public Task DockerImages_SetTagAsync(int? DockerRepository_Id, int? DockerImage_Id, string Tag_Name, string Comments_Text, string CreatedBy_User_Name = null)
        {
            return this.ExecuteNonQueryAsync("DockerImages_SetTag", ArgFactory.DockerImages_SetTag(DockerRepository_Id, DockerImage_Id, Tag_Name, Comments_Text, CreatedBy_User_Name));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] DockerImages_GetLocalImages(
                string Feed_Ids_Csv,
                string Search_Text,
                YNIndicator? isCachedIndicator,
                string OrderBy_Name,
                YNIndicator? Descending_Indicator,
                int? Skip_Count,
                int? Take_Count)
            {
                // Skip_Count and Take_Count select the page. For example, with Take_Count 20 the
                // third page is Skip_Count 40, which gives rows 41 to 60 of the ordered result.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Ids_Csv", DbType.String, -1, ParameterDirection.Input, Feed_Ids_Csv),
                    new GenericDbParameter("@Search_Text", DbType.String, -1, ParameterDirection.Input, Search_Text),
                    new GenericDbParameter("@Cached_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, isCachedIndicator),
                    new GenericDbParameter("@OrderBy_Name", DbType.String, -1, ParameterDirection.Input, OrderBy_Name),
                    new GenericDbParameter("@Descending_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Descending_Indicator),
                    new GenericDbParameter("@Skip_Count", DbType.Int32, -1, ParameterDirection.Input, Skip_Count),
                    new GenericDbParameter("@Take_Count", DbType.Int32, -1, ParameterDirection.Input, Take_Count),
                };
            }
            /// <summary>
            /// Context passes its arguments here by position, and several neighbouring parameters
            /// are all strings or all int?. Reordering this signature would swap values with no
            /// compile error. This is the only factory in the file with an InputOutput parameter.
            /// </summary>
            public static GenericDbParameter[] DockerImages_CreateImage(
                int? Feed_Id = null,
                string Repository_Name = null,
                string Tag = null,
                string Manifest_Digest = null,
                byte[] ManifestJson_Bytes = null,
                YNIndicator? Cached_Indicator = null,
                int? ContainerConfigBlob_Id = null,
                int? Download_Count = null,
                DateTime? Published_Date = null,
                string CanonicalTag_Name = null,
                int? DockerImage_Id = null)
            {
                // The tag goes out as @Tag, not @Tag_Name as in the tag procedures. The manifest
                // bytes go as DbType.Binary, and the indicator goes as AnsiStringFixedLength.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                    new GenericDbParameter("@Tag", DbType.String, -1, ParameterDirection.Input, Tag),
                    new GenericDbParameter("@Manifest_Digest", DbType.String, -1, ParameterDirection.Input, Manifest_Digest),
                    new GenericDbParameter("@ManifestJson_Bytes", DbType.Binary, -1, ParameterDirection.Input, ManifestJson_Bytes),
                    new GenericDbParameter("@Cached_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Cached_Indicator),
                    new GenericDbParameter("@ContainerConfigBlob_Id", DbType.Int32, -1, ParameterDirection.Input, ContainerConfigBlob_Id),
                    new GenericDbParameter("@Download_Count", DbType.Int32, -1, ParameterDirection.Input, Download_Count),
                    new GenericDbParameter("@Published_Date", DbType.DateTime, -1, ParameterDirection.Input, Published_Date),
                    new GenericDbParameter("@CanonicalTag_Name", DbType.String, -1, ParameterDirection.Input, CanonicalTag_Name),
                    new GenericDbParameter("@DockerImage_Id", DbType.Int32, -1, ParameterDirection.InputOutput, DockerImage_Id),
                };
            }
            public static GenericDbParameter[] DockerImages_CreateOrUpdateRepository(
                int? Feed_Id,
                string Repository_Name = null,
                string RepositoryIcon_Url = null,
                string ShortDescription_Text = null,
                string FullDescription_Text = null,
                DateTime? Modified_Date = null,
                int? DockerRepository_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                    new GenericDbParameter("@RepositoryIcon_Url", DbType.String, -1, ParameterDirection.Input, RepositoryIcon_Url),
                    new GenericDbParameter("@ShortDescription_Text", DbType.String, -1, ParameterDirection.Input, ShortDescription_Text),
                    new GenericDbParameter("@FullDescription_Text", DbType.String, -1, ParameterDirection.Input, FullDescription_Text),
                    new GenericDbParameter("@Modified_Date", DbType.DateTime, -1, ParameterDirection.Input, Modified_Date),
                    new GenericDbParameter("@DockerRepository_Id", DbType.Int32, -1, ParameterDirection.Input, DockerRepository_Id),
                };
            }
            /// <summary>
            /// Created_Date is sent as DbType.DateTime. A null passes through unchanged.
            /// </summary>
            public static GenericDbParameter[] DockerImages_CreateOrUpdateTag(
                int? Feed_Id,
                string Repository_Name,
                string Tag_Name,
                string Image_Digest,
                string Comments_Text,
                DateTime? Created_Date)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                    new GenericDbParameter("@Tag_Name", DbType.String, -1, ParameterDirection.Input, Tag_Name),
                    new GenericDbParameter("@Image_Digest", DbType.String, -1, ParameterDirection.Input, Image_Digest),
                    new GenericDbParameter("@Comments_Text", DbType.String, -1, ParameterDirection.Input, Comments_Text),
                    new GenericDbParameter("@Created_Date", DbType.DateTime, -1, ParameterDirection.Input, Created_Date),
                };
            }
            /// <summary>
            /// Three inputs only. The repository is implied by the image id.
            /// </summary>
            public static GenericDbParameter[] DockerImages_CreateTag(
                int? DockerImage_Id,
                string Tag_Name,
                string Comments_Text)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@DockerImage_Id", DbType.Int32, -1, ParameterDirection.Input, DockerImage_Id),
                    new GenericDbParameter("@Tag_Name", DbType.String, -1, ParameterDirection.Input, Tag_Name),
                    new GenericDbParameter("@Comments_Text", DbType.String, -1, ParameterDirection.Input, Comments_Text),
                };
            }
            public static GenericDbParameter[] DockerImages_DeleteImage(
                int? Feed_Id,
                string Repository_Name,
                string DockerImage_Digest)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                    new GenericDbParameter("@DockerImage_Digest", DbType.String, -1, ParameterDirection.Input, DockerImage_Digest),
                };
            }
            public static GenericDbParameter[] DockerImages_DeleteRepository(
                int? DockerRepository_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@DockerRepository_Id", DbType.Int32, -1, ParameterDirection.Input, DockerRepository_Id),
                };
            }
            public static GenericDbParameter[] DockerImages_DeleteTag(
                int? Feed_Id,
                string Repository_Name,
                string Tag_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                    new GenericDbParameter("@Tag_Name", DbType.String, -1, ParameterDirection.Input, Tag_Name),
                };
            }
            public static GenericDbParameter[] DockerImages_GetEdgeNodeData(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] DockerImages_GetFeedSyncData(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] DockerImages_GetImage(
                int? Feed_Id,
                string Repository_Name,
                string Image_Digest)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                    new GenericDbParameter("@Image_Digest", DbType.String, -1, ParameterDirection.Input, Image_Digest),
                };
            }
            public static GenericDbParameter[] DockerImages_GetImageById(
                int? DockerImage_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@DockerImage_Id", DbType.Int32, -1, ParameterDirection.Input, DockerImage_Id),
                };
            }
            /// <summary>
            /// Takes no repository name, so the match spans every repository of the feed.
            /// </summary>
            public static GenericDbParameter[] DockerImages_GetImageFromDigest(
                int? Feed_Id,
                string Image_Digest)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Image_Digest", DbType.String, -1, ParameterDirection.Input, Image_Digest),
                };
            }
            public static GenericDbParameter[] DockerImages_GetImageLayers(
                int? DockerImage_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@DockerImage_Id", DbType.Int32, -1, ParameterDirection.Input, DockerImage_Id),
                };
            }
            public static GenericDbParameter[] DockerImages_GetImagePackages(
                int? Image_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Image_Id", DbType.Int32, -1, ParameterDirection.Input, Image_Id),
                };
            }
            /// <summary>
            /// The optional filters default to null here as well as in the callers, so omitting
            /// them at either layer sends null.
            /// </summary>
            public static GenericDbParameter[] DockerImages_GetImages(
                int? Feed_Id,
                string Repository_Name = null,
                string Image_Digest = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                    new GenericDbParameter("@Image_Digest", DbType.String, -1, ParameterDirection.Input, Image_Digest),
                };
            }
            public static GenericDbParameter[] DockerImages_GetImagesFromBlobDigest(
                string Blob_Digest)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Blob_Digest", DbType.String, -1, ParameterDirection.Input, Blob_Digest),
                };
            }
            public static GenericDbParameter[] DockerImages_GetPotentialBaseImages(
                int? DockerImage_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@DockerImage_Id", DbType.Int32, -1, ParameterDirection.Input, DockerImage_Id),
                };
            }
            /// <summary>
            /// Both parameters are optional, and each is sent even when null.
            /// </summary>
            public static GenericDbParameter[] DockerImages_GetRepositories(
                int? Feed_Id = null,
                string Repository_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                };
            }
            public static GenericDbParameter[] DockerImages_GetRepository(
                int? Repository_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Repository_Id", DbType.Int32, -1, ParameterDirection.Input, Repository_Id),
                };
            }
            public static GenericDbParameter[] DockerImages_GetRepositoryByName(
                int? Feed_Id,
                string Repository_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                };
            }
            public static GenericDbParameter[] DockerImages_GetRetentionDataImages(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] DockerImages_GetRetentionDataTags(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            /// <summary>
            /// Feed, repository name and tag name together identify the tag. All three are sent
            /// even when null.
            /// </summary>
            public static GenericDbParameter[] DockerImages_GetTag(
                int? Feed_Id,
                string Repository_Name,
                string Tag_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                    new GenericDbParameter("@Tag_Name", DbType.String, -1, ParameterDirection.Input, Tag_Name),
                };
            }
            public static GenericDbParameter[] DockerImages_GetTags(
                int? Feed_Id,
                string Repository_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                };
            }
            public static GenericDbParameter[] DockerImages_GetTagsForImage(
                int? DockerImage_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@DockerImage_Id", DbType.Int32, -1, ParameterDirection.Input, DockerImage_Id),
                };
            }
            /// <summary>
            /// Same three inputs, with the same names, as DockerImages_GetImage and
            /// DockerImages_SetPublishedDate.
            /// </summary>
            public static GenericDbParameter[] DockerImages_IncrementDownloadCount(
                int? Feed_Id,
                string Repository_Name,
                string Image_Digest)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                    new GenericDbParameter("@Image_Digest", DbType.String, -1, ParameterDirection.Input, Image_Digest),
                };
            }
            public static GenericDbParameter[] DockerImages_PullCached(
                int? DockerImage_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@DockerImage_Id", DbType.Int32, -1, ParameterDirection.Input, DockerImage_Id),
                };
            }
            /// <summary>
            /// The tag is given by name, and the image by id.
            /// </summary>
            public static GenericDbParameter[] DockerImages_SetCanonicalTag(
                int? DockerImage_Id,
                string Tag_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@DockerImage_Id", DbType.Int32, -1, ParameterDirection.Input, DockerImage_Id),
                    new GenericDbParameter("@Tag_Name", DbType.String, -1, ParameterDirection.Input, Tag_Name),
                };
            }
            /// <summary>
            /// UseCommonBlobStorage is a YNIndicator sent as AnsiStringFixedLength, like the other
            /// indicators. ImageType_Code and ConfigMediaType_Name are plain strings.
            /// </summary>
            public static GenericDbParameter[] DockerImages_SetData(
                int? Image_Id,
                string LayerDigests_Csv,
                string LayerMediaTypes_Csv,
                YNIndicator? UseCommonBlobStorage,
                string Config_Digest,
                string ConfigMediaType_Name,
                string ImageType_Code)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Image_Id", DbType.Int32, -1, ParameterDirection.Input, Image_Id),
                    new GenericDbParameter("@LayerDigests_Csv", DbType.String, -1, ParameterDirection.Input, LayerDigests_Csv),
                    new GenericDbParameter("@LayerMediaTypes_Csv", DbType.String, -1, ParameterDirection.Input, LayerMediaTypes_Csv),
                    new GenericDbParameter("@UseCommonBlobStorage", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, UseCommonBlobStorage),
                    new GenericDbParameter("@Config_Digest", DbType.String, -1, ParameterDirection.Input, Config_Digest),
                    new GenericDbParameter("@ConfigMediaType_Name", DbType.String, -1, ParameterDirection.Input, ConfigMediaType_Name),
                    new GenericDbParameter("@ImageType_Code", DbType.String, -1, ParameterDirection.Input, ImageType_Code),
                };
            }
            /// <summary>
            /// Published_Date goes as DbType.DateTime, with the image addressed by feed, repository
            /// name and digest.
            /// </summary>
            public static GenericDbParameter[] DockerImages_SetPublishedDate(
                int? Feed_Id,
                string Repository_Name,
                string Image_Digest,
                DateTime? Published_Date)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                    new GenericDbParameter("@Image_Digest", DbType.String, -1, ParameterDirection.Input, Image_Digest),
                    new GenericDbParameter("@Published_Date", DbType.DateTime, -1, ParameterDirection.Input, Published_Date),
                };
            }
            /// <summary>
            /// CreatedBy_User_Name is the only optional parameter. With its default the procedure
            /// receives null for it.
            /// </summary>
            public static GenericDbParameter[] DockerImages_SetTag(
                int? DockerRepository_Id,
                int? DockerImage_Id,
                string Tag_Name,
                string Comments_Text,
                string CreatedBy_User_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@DockerRepository_Id", DbType.Int32, -1, ParameterDirection.Input, DockerRepository_Id),
                    new GenericDbParameter("@DockerImage_Id", DbType.Int32, -1, ParameterDirection.Input, DockerImage_Id),
                    new GenericDbParameter("@Tag_Name", DbType.String, -1, ParameterDirection.Input, Tag_Name),
                    new GenericDbParameter("@Comments_Text", DbType.String, -1, ParameterDirection.Input, Comments_Text),
                    new GenericDbParameter("@CreatedBy_User_Name", DbType.String, -1, ParameterDirection.Input, CreatedBy_User_Name),
                };
            }
        }
    }
}
